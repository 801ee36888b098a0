/*
 * Loads the proc-affix table lazily from a Resources JSON asset on the first read of All and
 * caches it. A missing asset or list caches an empty list, so the load is never retried. The
 * setter replaces the cache directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 概率词条表：Resources/Data/AffixProc.json（{"list":[AffixProcCfg...]}），第一次用时读入；没有文件则为空表
/// </summary>
public static class AffixProc
{
    [Serializable]
    private class AffixProcTable
    {
        public List<AffixProcCfg> list = new List<AffixProcCfg>();
    }

    private static IList<AffixProcCfg> all;

    internal static IList<AffixProcCfg> All
    {
        get
        {
            if (all == null)
            {
                TextAsset ta = Resources.Load<TextAsset>("Data/AffixProc");
                AffixProcTable table = ta != null ? JsonUtility.FromJson<AffixProcTable>(ta.text) : null;
                all = table != null && table.list != null ? table.list : new List<AffixProcCfg>();
            }
            return all;
        }
        set { all = value; }
    }

    /// <summary>
    /// 触发率 = 基础 + 每星 × 星数，限制在 [0, 1]
    /// </summary>
    internal static float RateOf(AffixProcCfg cfg, int star)
    {
        // For example, baseRate 0.1 with ratePerStar 0.05 at star 4 gives 0.3; any sum above 1
        // becomes 1 and any sum below 0 becomes 0.
        return Mathf.Clamp01(cfg.baseRate + cfg.ratePerStar * star);
    }
}
