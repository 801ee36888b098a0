/*
 * Runs the same fixed-battle flow as the boss encounter, but with the event id taken from
 * GameManager for this object and escape always banned.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 地图固定战斗事件：普通敌人组，禁止逃跑
/// </summary>
public class Event_MapEnemyNormal : MonoBehaviour, I_Event
{
    public GameObject enemyGroup;

    private UnityAction onFinish;
    private string eventId;
    private int eventStat;

    private void Start()
    {
        eventId = GameManager.GetInstance().GetEventId(gameObject);
        eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
        gameObject.SetActive(eventStat == 0);
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        GameManager.GetInstance().isPause = true;
        this.onFinish = onFinish;
        PlayerContorlNew player = GameManager.GetInstance().player.GetComponent<PlayerContorlNew>();
        GameManager.GetInstance().isPause = true;

        BattleParam.banEscape = true;
        // Only a win hides the object and records stat 1. On any other outcome the stat stays 0,
        // so Start shows it again on the next load.
        BattleParam.onWinBattleAction = () =>
        {
            player.InitStepForEnemy();
            gameObject.SetActive(false);
            SaveManager.GetSavePlayer().UpdateEventStat(eventId, 1);
        };
        GameManager.GetInstance().OnBattleForEnemyGroup(enemyGroup);
    }
}
