/*
 * A sparkling note that can be read again. The sparkle shows only while the event stat is 0.
 * Reading sets stat 1 before the talk, and Refresh hides the sparkle once the talk ends.
 */
using UnityEngine;
using UnityEngine.Events;

//地图上的闪闪星星
public class Event_MapNote : MonoBehaviour, I_Event
{
    private UnityAction onFinish;
    public Sprite[] spriteArr;
    private int spriteIndex;
    private bool showStar;
    private int eventStat;
    private string eventId;
    private float timer;

    void Start()
    {
        eventId = GameManager.GetInstance().GetEventId(gameObject);
        eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
        Refresh();
    }

    void Refresh()
    {
        showStar = eventStat == 0;
        GetComponent<SpriteRenderer>().enabled = showStar;
    }

    /// <summary>
    /// Time.deltaTime inside FixedUpdate returns the fixed step. The sprite changes once the timer
    /// passes 0.3 s; with three sprites the index runs 0, 1, 2, 0.
    /// </summary>
    private void FixedUpdate()
    {
        if (showStar)
        {
            timer += Time.deltaTime;
            if (timer > 0.3f)
            {
                timer = 0;
                spriteIndex++;
                spriteIndex %= spriteArr.Length;
                GetComponent<SpriteRenderer>().sprite = spriteArr[spriteIndex];
            }
        }
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        eventStat = 1;
        SaveManager.GetSavePlayer().UpdateEventStat(eventId, eventStat);
        TalkManager.GetInstance().StartTalk(gameObject, () =>
        {
            Refresh();
        });
    }
}
