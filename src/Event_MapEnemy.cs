/*
 * A fixed enemy encounter on the map, using an eventId set in the inspector. Start hides it once
 * the stat is non-zero. ExcuteEvent pauses the game, writes isBoss, banEscape and a win callback
 * into the shared BattleParam, then starts the battle for enemyGroup.
 */
using UnityEngine;
using UnityEngine.Events;
//boss
public class Event_MapEnemy : MonoBehaviour, I_Event
{
    public string eventId;
    public GameObject enemyGroup;
    public bool banEscape = true;
    public bool isBoss = true;

    public AreaPaoContorl areaPaoContorl;

    private UnityAction onFinish;
    private int eventStat;

    private void Start()
    {
        eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
        gameObject.SetActive(eventStat == 0);
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        GameManager.GetInstance().isPause = true;
        this.onFinish = onFinish;
        PlayerContorlNew player = GameManager.GetInstance().player.GetComponent<PlayerContorlNew>();
        GameManager.GetInstance().isPause = true;

        BattleParam.isBoss = isBoss;
        BattleParam.banEscape = banEscape;
        // Runs only on a win. It resets the player's encounter steps, hides this object, records
        // stat 1 and refreshes areaPaoContorl.
        BattleParam.onWinBattleAction = () =>
        {
            Debug.Log(1111);
            player.InitStepForEnemy();
            gameObject.SetActive(false);
            SaveManager.GetSavePlayer().UpdateEventStat(eventId, 1);
            areaPaoContorl.RefreshByEvent();
        };
        GameManager.GetInstance().OnBattleForEnemyGroup(enemyGroup);
    }
}
