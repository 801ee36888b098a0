/*
 * Adds actorId to the party once. The event id is built from the actor id rather than the scene
 * object, so Start hides the object after the join is recorded.
 */
using UnityEngine;
using UnityEngine.Events;

//和指定人物剧情后拉入队伍
public class Event_JointTeam : MonoBehaviour, I_Event
{
    public string actorId;

    private UnityAction onFinish;
    private int eventStat;
    private string eventId;

    // Start is called before the first frame update
    private void Start()
    {
        eventId = "JoinTeam_" + actorId;
        eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
        gameObject.SetActive(eventStat == 0);
    }
    public void ExcuteEvent(UnityAction onFinish)
    {
        this.onFinish = onFinish;
        // Returns without recording anything if the actor is already in the party.
        foreach (var actor in SaveManager.GetSavePlayer().actors)
        {
            if (actor.id.Equals(actorId))
            {
                return;
            }
        }
        GameManager.GetInstance().HandleNewHumanJoin(actorId, gameObject, () => { });
        // The stat is written right after HandleNewHumanJoin is called, whose completion callback
        // is empty.
        SaveManager.GetSavePlayer().UpdateEventStat(eventId, 1);
    }
}
