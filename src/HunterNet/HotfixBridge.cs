/*
 * Small static helpers that let hot-update code show a tip (currently logged only) and ask whether
 * a battle scene is busy.
 */
using UnityEngine;

namespace HunterNet
{
    /// <summary>
    /// 主工程与热更层之间的小接口：提示文字、是否在战斗中
    /// </summary>
    public static class HotfixBridge
    {
        /// <summary>
        /// 飘字提示（无提示界面时只进日志）
        /// </summary>
        public static void Tip(string msg)
        {
            Debug.Log("[提示] " + msg);
        }

        /// <summary>
        /// 战斗场景已请求且尚未结束
        /// </summary>
        public static bool IsInBattle()
        {
            GameManager gm = GameManager.GetInstance();
            // A missing GameManager counts as not in battle.
            return gm != null && gm.BattleSceneBusy();
        }
    }
}
