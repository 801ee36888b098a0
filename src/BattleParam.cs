/*
 * Static slots that outlive the battle scene. The opening event fills the setup fields, the battle
 * adds to exp, gold and getItems, and OnBattleEnd resets only the one-battle switches and
 * callbacks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 一场战斗的入参与战果：地图事件开战前填，BattleManager 在战斗中累计经验/金钱/掉落。
/// </summary>
public static class BattleParam
{
    //---------------- 开战前由事件填写 ----------------
    public static GameObject enemyGroupPrefab;
    public static bool isBoss;
    public static bool banEscape;
    public static bool isAllLegend;
    public static string storySoloActorId;
    public static string locId;
    public static float locX;
    public static float locY;
    public static UnityAction onWinBattleAction;
    public static UnityAction onLoseBattleAction;

    //---------------- 战斗中累计的战果 ----------------
    public static int exp;
    public static int gold;
    /// <summary>
    /// Keyed by item id for local drops; BattleResult builds an instance from the key when an entry
    /// carries no item.
    /// </summary>
    public static Dictionary<string, BattleParamGetItem> getItems = new Dictionary<string, BattleParamGetItem>();

    /// <summary>
    /// 战斗收尾：本场的一次性开关复位，下一场由事件重新填写（普通战斗不会再带上上一场的 boss/禁逃）。
    /// 战果（exp/gold/getItems）留给 BattleResult 读取，开下一场时清零。
    /// </summary>
    public static void OnBattleEnd()
    {
        // enemyGroupPrefab and the location fields are left as they are.
        isBoss = false;
        banEscape = false;
        isAllLegend = false;
        storySoloActorId = null;
        onWinBattleAction = null;
        onLoseBattleAction = null;
    }
}
