/*
 * A map trap. It pauses the game, spawns animObj at the player's position, plays this object's
 * AudioSource, and deals damage once the explosion animation ends. When eventControl is set, Start
 * hides a mine that has already fired and triggering records stat 1 at once; otherwise no event
 * stat is read or written.
 */
using UnityEngine;
using UnityEngine.Events;

//陷阱损血
public class Event_MapMine : MonoBehaviour, I_Event
{
    public bool eventControl;
    public GameObject animObj;
    public int damage = 100;//爆炸伤害

    private UnityAction onFinish;
    private int eventStat;
    private string eventId;

    private void Start()
    {
        if (eventControl)
        {
            eventId = GameManager.GetInstance().GetEventId(gameObject);
            eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
            gameObject.SetActive(eventStat == 0);
        }
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        GameManager.GetInstance().isPause = true;
        this.onFinish = onFinish;
        GameObject explosion = GameObject.Instantiate(animObj);
        GameObject player = GameManager.GetInstance().player;
        explosion.transform.position = player.transform.position;
        GetComponent<AudioSource>().Play();
        if (eventControl)
        {
            eventStat = 1;
            SaveManager.GetSavePlayer().UpdateEventStat(eventId, eventStat);
        }
        // The animation component must be on the explosion's first child. When the animation
        // finishes, both the explosion and this mine are destroyed.
        explosion.transform.GetChild(0).GetComponent<I_Anim>().AnimStart(() =>
        {
            explosion.gameObject.SetActive(false);
            GameObject.Destroy(explosion);
            gameObject.SetActive(false);
            GameObject.Destroy(gameObject);
            // The pause is lifted only when OnGetMapDamage returns true; otherwise it stays set
            // here.
            if (GameManager.GetInstance().OnGetMapDamage(damage))
            {
                GameManager.GetInstance().isPause = false;
            }
        });
    }
}
