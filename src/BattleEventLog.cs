/*
 * Keeps a capped, in-order list of battle events for review. AddAct builds an Act event from a
 * command and the current turn of BattleManager.
 */
using System.Collections.Generic;

/// <summary>
/// 本场战斗的事件流水（出招、buff、伤害、阵亡），开战时清空。
/// </summary>
public static class BattleEventLog
{
    private const int MaxEvents = 2000;

    internal static readonly List<BattleEvent> Events = new List<BattleEvent>();

    internal static void Clear()
    {
        Events.Clear();
    }

    internal static void Add(BattleEvent e)
    {
        if (e == null)
        {
            return;
        }
        // 超长时丢最早的一条，流水只做回看用
        if (Events.Count >= MaxEvents)
        {
            Events.RemoveAt(0);
        }
        Events.Add(e);
    }

    internal static void AddAct(BattleCommand bc)
    {
        if (bc == null || bc.user == null)
        {
            return;
        }
        BattleManager bm = BattleManager.GetInstance();
        // value holds the round count, hpAfter holds the user's HP at logging time, toUnit holds
        // the first target or an empty string, and note reads "Type:id".
        Add(new BattleEvent
        {
            kind = BattleEventKind.Act,
            turn = bm != null ? bm.turnNum : 0,
            fromUnit = BattleUnitId.KeyOf(bc.user),
            toUnit = bc.targets != null && bc.targets.Count > 0 ? BattleUnitId.KeyOf(bc.targets[0]) : "",
            value = bc.originTimes,
            hpAfter = bc.user.GetHp(),
            note = bc.originType + ":" + (bc.itemInstance != null ? bc.itemInstance.id : bc.originId),
        });
    }
}
