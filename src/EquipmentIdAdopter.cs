/*
 * Writes server-issued equipment instance IDs, and optionally affixes, back into the in-memory
 * save. Apply parses the response JSON and gets the current save player. For each patch, Resolve
 * walks a field path by reflection to find the target item. Only instanceId, affixId and affixStar
 * are written. Parse errors and exceptions are caught and logged. Each patch that resolves to
 * nothing is counted as missed and skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// 装备 instanceId 往返写回。
///
/// 服务端是装备唯一 ID 的签发者。收到带 `equipmentIdPatches[]` 的响应后，
/// 把服务端给的 id（以及附魔，若补丁里带了）写回本机档中同一路径上的装备。
///
/// 只动 instanceId 和附魔，装备的其余字段一律不碰。
/// 响应为空、没有补丁、JSON 解析不出来 —— 立即返回，本地玩法不受影响。
/// </summary>
public static class EquipmentIdAdopter
{
        /// <summary>服务端给的一条写回指令。path 为存档内以 / 分隔的字段路径，字段后可带 [下标]。
        /// affixId 为空 / affixStar 小于 0 表示不改附魔。</summary>
        [Serializable]
        public class Patch
        {
                public string path;
                public string instanceId;
                public string affixId;
                /// <summary>
                /// The -1 default means "leave affixStar as it is" during Apply.
                /// </summary>
                public int affixStar = -1;
        }
        [Serializable]
        public class PatchResp
        {
                public Patch[] equipmentIdPatches;
        }

        /// <summary>
        /// 解析响应 → 采纳补丁。已是同一个 id 和附魔的装备不重复写。
        /// null / 空 / 解析失败 / 没有补丁的响应都不会报错，什么都不做。
        /// </summary>
        public static void Apply(string respData)
        {
                try
                {
                        if (string.IsNullOrEmpty(respData)) return;
                        var resp = JsonUtility.FromJson<PatchResp>(respData);
                        if (resp == null || resp.equipmentIdPatches == null || resp.equipmentIdPatches.Length == 0) return;
                        SavePlayer sp = SaveManager.GetSavePlayer();
                        if (sp == null) return;
                        int written = 0, missed = 0;
                        foreach (var p in resp.equipmentIdPatches)
                        {
                                // Patches without a path or an instanceId are skipped without
                                // being counted.
                                if (p == null || string.IsNullOrEmpty(p.path) || string.IsNullOrEmpty(p.instanceId)) continue;
                                var inst = Resolve(sp, p.path);
                                if (inst == null) { missed++; continue; }        // 路径对不上
                                // A patch is skipped only when every field it specifies already
                                // matches. For example, a patch with the same ID and an affixStar
                                // of -1 but a different affixId is still written.
                                if (inst.instanceId == p.instanceId
                                        && (p.affixStar < 0 || inst.affixStar == p.affixStar)
                                        && (string.IsNullOrEmpty(p.affixId) || inst.affixId == p.affixId))
                                        continue;                                // 已是同一个 id 和附魔 —— 无需写回
                                inst.instanceId = p.instanceId;
                                if (!string.IsNullOrEmpty(p.affixId)) inst.affixId = p.affixId;
                                if (p.affixStar >= 0) inst.affixStar = p.affixStar;
                                written++;
                        }
                        // A log line appears only if something was written or missed.
                        if (written > 0 || missed > 0)
                                Debug.Log("[装备ID] 采纳服务端补丁：写回 " + written + " 件"
                                        + (missed > 0 ? "（" + missed + " 条路径没找到，忽略）" : ""));
                }
                catch (Exception e)
                {
                        Debug.LogWarning("[装备ID] 采纳服务端补丁失败（不影响存档）：" + e.Message);
                }
        }

        /// <summary>按服务端给的路径定位那件装备（不新建容器、越界返 null）。</summary>
        static ItemInstance Resolve(object root, string path)
        {
                // Path walk example: "actors[0]/equiped[2]" reads the field actors, takes element
                // 0, then reads equiped from it and takes element 2.
                object current = root;
                int i = 0;
                while (i < path.Length && current != null)
                {
                        // Leading, trailing and repeated slashes are skipped.
                        if (path[i] == '/') { i++; continue; }
                        int start = i;
                        while (i < path.Length && path[i] != '/' && path[i] != '[') i++;
                        string name = path.Substring(start, i - start);
                        int subscript = -1;                                              // -1 = 纯字段，无下标
                        if (i < path.Length && path[i] == '[')
                        {
                                int close = path.IndexOf(']', i);
                                // An unclosed bracket or a non-integer index fails the whole
                                // lookup.
                                if (close < 0) return null;
                                if (!int.TryParse(path.Substring(i + 1, close - i - 1), out subscript)) return null;
                                i = close + 1;
                        }
                        // An empty name means the segment is only a subscript. This lets
                        // "grid[0][1]" index twice: "grid" with 0, then "" with 1.
                        if (name.Length > 0)
                        {
                                // Only fields are matched, public or private, and never
                                // properties.
                                var field = current.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                if (field == null) return null;
                                current = field.GetValue(current);
                        }
                        if (subscript >= 0)
                        {
                                // Arrays and lists both work here, since both implement IList; an
                                // out-of-range index returns null.
                                var list = current as System.Collections.IList;
                                if (list == null || subscript < 0 || subscript >= list.Count) return null;
                                current = list[subscript];
                        }
                }
                // Whatever the path reaches must be an ItemInstance; anything else gives null.
                return current as ItemInstance;
        }
}
