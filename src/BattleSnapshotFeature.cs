/*
 * Keeps one battle snapshot. NoteTurnStart builds it in memory, FlushOnQuit writes it to
 * PlayerPrefs under a single key, and TryApplyPending reads it back when the enemy group's prefab
 * name matches the current one. Units are matched by BattleUnitId.KeyOf, and only their hp is
 * restored. Both reading and battle end delete the stored copy, so a snapshot is applied at most
 * once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 战斗续战：每个大回合开始时记下现场（敌群、回合数、各单位血量），退出游戏时落盘；
/// 下次进同一敌群的战斗，在第一回合出招前把现场贴回去。战斗正常结束即作废。
/// </summary>
public static class BattleSnapshotFeature
{
    private const string PrefsKey = "battle_snapshot";

    [Serializable]
    private class UnitHp
    {
        public string key;
        public int hp;
    }

    [Serializable]
    private class Snapshot
    {
        public string enemyGroup;
        public int turn;
        public List<UnitHp> units = new List<UnitHp>();
    }

    private static Snapshot _current;

    private static string CurrentGroupName()
    {
        return BattleParam.enemyGroupPrefab != null ? BattleParam.enemyGroupPrefab.name : "";
    }

    private static Snapshot LoadPending()
    {
        string json = PlayerPrefs.GetString(PrefsKey, "");
        if (string.IsNullOrEmpty(json))
        {
            // Missing or unparseable data counts as no snapshot.
            return null;
        }
        try
        {
            return JsonUtility.FromJson<Snapshot>(json);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[战斗快照] 读取失败，作废：" + e.Message);
            return null;
        }
    }

    /// <summary>有一份同一敌群的未完成战斗现场。</summary>
    public static bool HasPending
    {
        get
        {
            Snapshot snapshot = LoadPending();
            return snapshot != null && snapshot.enemyGroup == CurrentGroupName();
        }
    }

    public static int PendingTurn
    {
        get
        {
            Snapshot snapshot = LoadPending();
            // Unlike HasPending, this does not check the enemy group.
            return snapshot != null ? snapshot.turn : 0;
        }
    }

    /// <summary>按单位标识把血量贴回；贴上至少一个单位算成功。用过即作废。</summary>
    public static bool TryApplyPending(BattleManager bm)
    {
        Snapshot snapshot = LoadPending();
        // Deleted before the checks, so a snapshot saved for another group is dropped as well.
        Discard();
        if (snapshot == null || bm == null || snapshot.enemyGroup != CurrentGroupName())
        {
            return false;
        }
        int applied = 0;
        foreach (Battler b in bm.battlers)
        {
            string key = BattleUnitId.KeyOf(b);
            // Units without a matching key keep their current hp; success needs at least one
            // match.
            UnitHp u = snapshot.units.Find(x => x.key == key);
            if (u != null)
            {
                b.SetExternalHp(u.hp);
                applied++;
            }
        }
        return applied > 0;
    }

    public static void NoteTurnStart(BattleManager bm)
    {
        if (bm == null || bm.battlers == null)
        {
            return;
        }
        Snapshot snapshot = new Snapshot { enemyGroup = CurrentGroupName(), turn = bm.turnNum };
        foreach (Battler b in bm.battlers)
        {
            snapshot.units.Add(new UnitHp { key = BattleUnitId.KeyOf(b), hp = b.GetExternalHp() });
        }
        // Each turn start replaces the previous in-memory snapshot, and nothing is written until
        // FlushOnQuit.
        _current = snapshot;
    }

    public static void FlushOnQuit()
    {
        // Nothing is saved when no turn was noted, or after ClearOnBattleEnd.
        if (_current == null)
        {
            return;
        }
        PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(_current));
        PlayerPrefs.Save();
    }

    public static void ClearOnBattleEnd()
    {
        _current = null;
        Discard();
    }

    private static void Discard()
    {
        if (PlayerPrefs.HasKey(PrefsKey))
        {
            PlayerPrefs.DeleteKey(PrefsKey);
            PlayerPrefs.Save();
        }
    }
}
