/*
 * Decides when the online save needs pushing to the cloud, and flushes saves when the app quits or
 * goes to the background. Tick runs every frame. It builds a text fingerprint from the save
 * player's changing fields and compares it with the one stored at the last push. It asks
 * CloudSaveManager for a push only when the fingerprint differs and the cooldown has passed.
 * FlushOnQuit and FlushOnPause bypass the fingerprint and write the local save directly before
 * handing off to CloudSaveManager.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using HunterNet;

/// <summary>
/// 自动上云 + 退出/切后台前的同步保存。
///   · 每帧算一次玩家存档指纹（钱/因/位置/周目/成员/背包/仓库/战车/任务/事件），
///     和上次推送时的不一样、且距上次推送已超过 TickMinIntervalSec 秒，才标脏推送；一样就什么都不做。
///   · 退出/下线：FlushOnQuit 依次落战斗快照、本地存档、云档（同步，最多等 2.5 秒）。
///   · 切后台：FlushOnPause 落本地存档后推一次保存点。
/// </summary>
public static class AutoSaveController
{
        /// <summary>
        /// Starts empty so the first real fingerprint always counts as a change; it is only updated
        /// when a push is requested.
        /// </summary>
        static string _lastFingerprint = "";
        /// <summary>
        /// MinValue makes the cooldown check pass on the very first change.
        /// </summary>
        static DateTime _lastChangeUtc = DateTime.MinValue;
        const double TickMinIntervalSec = 15.0;

        /// <summary>每帧调用：指纹有变化且距上次推送超过节流间隔时，标脏并尽快上云。</summary>
        public static void Tick()
        {
                if (!SaveManager.OnlineMode) return;
                if (HunterNet.NetSession.ServerId <= 0) return;

                var sp = SaveManager.GetSavePlayer();
                if (sp == null) return;

                // Applied to sp before fingerprinting, so whatever PositionSync writes into sp is
                // part of the comparison.
                PositionSync.Apply(sp);

                string fp = Fingerprint(sp);
                if (fp == _lastFingerprint) return;
                // A change inside the cooldown is not recorded, so it stays pending. For example,
                // a push at t=0 and another change at t=5 lead to a push on the first Tick at or
                // after t=15, because the fingerprint still differs.
                if (DateTime.UtcNow - _lastChangeUtc < TimeSpan.FromSeconds(TickMinIntervalSec)) return;

                _lastChangeUtc = DateTime.UtcNow;
                _lastFingerprint = fp;
                CloudSaveManager.MarkDirtyAndPushSoon();
        }

        public static void FlushOnQuit()
        {
                // Each step has its own try, so a failure in one does not stop the later ones. The
                // order is battle snapshot, then the local save, then a synchronous cloud flush
                // that waits up to 2500 ms.
                try { BattleSnapshotFeature.FlushOnQuit(); } catch { }
                try
                {
                        if (SaveManager.OnlineMode && SaveManager.GetSavePlayer() != null)
                                SaveManager.Save();
                }
                catch { }
                try { CloudSaveManager.FlushBeforeQuitSync(2500); } catch { }
        }

        /// <summary>切后台前：存档属于当前账号时先落本地存档，再推一次保存点。</summary>
        public static void FlushOnPause()
        {
                if (!SaveManager.OnlineMode || HunterNet.NetSession.ServerId <= 0) return;
                // Unlike FlushOnQuit, this path also requires the save to belong to the signed-in
                // account.
                if (!SaveManager.SaveBelongsToCurrentAccount()) return;
                if (SaveManager.GetSavePlayer() == null) return;
                SaveManager.Save();
                CloudSaveManager.PushCheckpointOnPause();
        }

        /// <summary>把存档里会变化的内容按确定性的字段顺序拼成指纹。</summary>
        static string Fingerprint(SavePlayer sp)
        {
                var sb = new StringBuilder(256);
                // Separators keep adjacent numbers from running together; for example, gold 12 and
                // legend 3 give "12|3", not "123".
                sb.Append(sp.gold).Append('|').Append(sp.legend).Append('|')
                  .Append(sp.locId).Append('|').Append(sp.locX).Append(',').Append(sp.locY).Append('|')
                  .Append(sp.gameZhoumu).Append('|').Append(sp.killedEnmeyNum);

                if (sp.actors != null)
                {
                        foreach (var a in sp.actors)
                        {
                                sb.Append("A").Append(a.id).Append(':').Append(a.level).Append(',')
                                  .Append(a.exp).Append(',').Append(a.hp).Append(';');
                                if (a.equiped != null)
                                        for (int i = 0; i < a.equiped.Length; i++)
                                        {
                                                var it = a.equiped[i];
                                                // The slot index is included, so moving the same
                                                // item to another slot changes the fingerprint.
                                                if (it != null) sb.Append("E").Append(i).Append('=')
                                                        .Append(it.id).Append('x').Append(it.num).Append(';');
                                        }
                        }
                }
                AppendBag(sb, sp.items);
                sb.Append('|');
                AppendBag(sb, sp.warehouseList);
                if (sp.tanks != null)
                {
                        foreach (var t in sp.tanks)
                        {
                                sb.Append("T").Append(t.id).Append(':').Append(t.sp).Append(';');
                                if (t.holes != null) foreach (var h in t.holes)
                                        if (h != null) sb.Append("H").Append(h.id).Append('x').Append(h.num)
                                                .Append('/').Append(h.ammoNum).Append(';');
                                if (t.items != null) AppendBag(sb, t.items);
                                if (t.ammos != null) AppendBag(sb, t.ammos);
                        }
                }
                // Tasks and events add only their counts, so an edit that keeps the count
                // unchanged does not alter the fingerprint.
                if (sp.tasks != null) sb.Append("task").Append(sp.tasks.Count).Append(';');
                if (sp.eventDic != null) sb.Append("evt").Append(sp.eventDic.Count).Append(';');
                return sb.ToString();
        }

        static void AppendBag(StringBuilder sb, List<ItemInstance> list)
        {
                // A null list adds nothing, while an empty list adds "B0:", so the two produce
                // different fingerprints.
                if (list == null) return;
                sb.Append("B").Append(list.Count).Append(':');
                foreach (var it in list)
                        if (it != null) sb.Append(it.id).Append('x').Append(it.num).Append(',');
        }
}
