/*
 * Sums damage dealt and taken per unit in two dictionaries keyed by BattleUnitId.KeyOf, until
 * Reset clears both.
 */
using System.Collections.Generic;

/// <summary>本场战斗各单位造成/承受的伤害合计（按 BattleUnitId），开战时清零。</summary>
public static class BattleDamageTally
{
    internal static readonly Dictionary<string, int> dealt = new Dictionary<string, int>();
    internal static readonly Dictionary<string, int> taken = new Dictionary<string, int>();

    public static void Reset()
    {
        dealt.Clear();
        taken.Clear();
    }

    internal static void Add(Battler atker, Battler defer, int damage)
    {
        // Zero and negative amounts are ignored, so misses and heals do not count.
        if (damage <= 0)
        {
            return;
        }
        if (atker != null)
        {
            string k = BattleUnitId.KeyOf(atker);
            // A missing key starts at 0. For example, hits of 30 and then 20 store 50.
            dealt[k] = (dealt.TryGetValue(k, out int d) ? d : 0) + damage;
        }
        if (defer != null)
        {
            string k = BattleUnitId.KeyOf(defer);
            taken[k] = (taken.TryGetValue(k, out int t) ? t : 0) + damage;
        }
    }
}
