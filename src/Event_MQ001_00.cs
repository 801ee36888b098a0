/*
 * Runs a story talk through event stats 0, 1 and 2. At stat 0, interacting sets 1 and starts the
 * talk. RefreshEvent runs from Start and again after the talk; at stat 1 it keeps the object
 * visible but moves the stat to 2, and any value other than 0 or 1 hides it.
 */
using UnityEngine;
using UnityEngine.Events;

public class Event_MQ001_00 : MonoBehaviour, I_Event
{
    private int eventStat;
    private string eventId;
    private UnityAction onFinish;

    // Start is called before the first frame update
    void Start()
    {
        RefreshEvent();
    }

    private void RefreshEvent()
    {
        eventId = GameManager.GetInstance().GetEventId(gameObject);
        eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
        if (eventStat == 0)
        {
            gameObject.SetActive(true);
        }
        else if (eventStat == 1)
        {
            gameObject.SetActive(true);
            SaveManager.GetSavePlayer().UpdateEventStat(eventId, 2);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        this.onFinish = onFinish;
        // Only stat 0 acts, so the talk cannot start twice.
        if (eventStat == 0)
        {
            SaveManager.GetSavePlayer().UpdateEventStat(eventId, 1);
            TalkManager.GetInstance().StartTalk("Talk_MQ001_01", () => {
                RefreshEvent();
            });
        }
    }
}
