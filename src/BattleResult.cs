/*
 * Fill records the outcome. On a win that is not friendly, it copies BattleParam's exp and gold,
 * adds the exp to each living party member, runs LevelUp, credits the gold and grants every
 * collected item. Totals and the two lists stay in these static fields until the next Fill.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 上一场战斗的结果。胜利时把本场战果（BattleParam 的经验、金钱、掉落）发进存档：
/// 经验给每个活着的队员并按经验表升级，金钱入账并上报收入，物品进背包（战车装备进仓库）。
/// 友谊战不发战果。
/// </summary>
public static class BattleResult
{
    public static bool isWin;
    public static bool isAlive;
    public static int exp;
    public static int gold;
    public static readonly List<ItemInstance> items = new List<ItemInstance>();
    /// <summary>本场升级的角色 id（可能重复：连升几级就记几次）</summary>
    public static readonly List<string> levelUpActors = new List<string>();

    public static void Fill(bool isAlive, bool isWin)
    {
        BattleResult.isAlive = isAlive;
        BattleResult.isWin = isWin;
        // Reset happens before the win check, so a loss or a friendly battle leaves all totals at
        // zero and the lists empty.
        exp = 0;
        gold = 0;
        items.Clear();
        levelUpActors.Clear();
        if (!isWin || BattleManager.LastBattleFriendly)
        {
            return;
        }
        SavePlayer sp = SaveManager.GetSavePlayer();
        exp = BattleParam.exp;
        gold = BattleParam.gold;

        foreach (ActorStat actor in sp.actors)
        {
            // Null or dead members get no exp, and when exp is zero or less nobody is touched.
            if (actor == null || actor.hp <= 0 || exp <= 0)
            {
                continue;
            }
            actor.OnAddExp(exp);
            LevelUp(actor);
        }

        if (gold > 0)
        {
            sp.gold += gold;
            IncomeReportClient.Report("battle", gold, 0);
        }

        if (BattleParam.getItems != null)
        {
            foreach (KeyValuePair<string, BattleParamGetItem> pair in BattleParam.getItems)
            {
                BattleParamGetItem gi = pair.Value;
                ItemInstance ii = gi.item;
                if (ii == null)
                {
                    // 本地掉落按 key（物品 id）建实例
                    ii = new ItemInstance(pair.Key, gi.num, false, 0, 0);
                    ii.affixStar = gi.affixStar;
                }
                // Granted items are also listed in items, whether the entry came with an instance
                // or was built here.
                ItemGrant.GrantToBagOrWarehouse(ii);
                items.Add(ii);
            }
        }
        Debug.Log("[Battle] 战果入账 exp=" + exp + " gold=" + gold + " 物品=" + items.Count + " 升级=" + levelUpActors.Count);
    }

    private static void LevelUp(ActorStat actor)
    {
        // Without actor or profession config, the exp is kept but no level is gained.
        if (!DataUtil.actorConfigDic.TryGetValue(actor.id, out ActorConfig ac) || ac == null)
        {
            return;
        }
        if (!DataUtil.profConfigDic.TryGetValue(ac.prof.ToString(), out ProfConfig prof) || prof == null)
        {
            return;
        }
        // Levels up while the exp still needed is zero or less, stopping at the tuning cap when it
        // is enabled. Each pass must raise what GetExpNeed returns for the loop to end, and each
        // pass adds one levelUpActors entry.
        while (actor.GetExpNeed() <= 0 && !(RuntimeTuning.MaxLevelEnabled && actor.level >= RuntimeTuning.MaxLevel))
        {
            ActorProperty change = prof.OnLevelUpGetActorPropertyChange(actor);
            foreach (string skillId in change.newSkillIds)
            {
                actor.skills.Add(new SkillInstance(skillId));
            }
            levelUpActors.Add(actor.id);
        }
    }
}
