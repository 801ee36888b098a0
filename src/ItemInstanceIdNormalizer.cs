/*
 * Keeps equipment instance ids present and unique across every list in a save. Apply first gives
 * missing ids to item kinds that need one, then RepairDuplicateInstanceIds walks the same lists in
 * the same order, so which copy keeps a shared id depends on that order.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 存档里装备的唯一 id 整理：缺的补本地 id，重复的（复制出来的装备）后出现的换新 id。
/// </summary>
public static class ItemInstanceIdNormalizer
{
    /// <summary>本地临时 id，"L" 开头；联网后由服务端签发的 id 替换</summary>
    internal static string NewLocalId()
    {
        return "L" + Guid.NewGuid().ToString("N");
    }

    /// <summary>读档后调用：补缺的 id，再修重复的。</summary>
    public static void Apply(SavePlayer sp)
    {
        if (sp == null) return;
        foreach (var item in AllItems(sp))
        {
            if (string.IsNullOrEmpty(item.instanceId) && ItemInstance.NeedsInstanceId(item.itemType))
            {
                item.instanceId = NewLocalId();
            }
        }
        RepairDuplicateInstanceIds(sp);
    }

    /// <summary>同一个 id 出现多次时，第一次出现的保留，其余换新本地 id；返回改了几件。</summary>
    public static int RepairDuplicateInstanceIds(SavePlayer sp)
    {
        if (sp == null) return 0;
        var seen = new HashSet<string>();
        int fixedNum = 0;
        foreach (var item in AllItems(sp))
        {
            if (string.IsNullOrEmpty(item.instanceId)) continue;
            // The first holder in walk order keeps the id: bag, then warehouse, then actor
            // equipment, then each tank's slots and holds.
            if (!seen.Add(item.instanceId))
            {
                item.instanceId = NewLocalId();
                // The new id is recorded too, so it cannot be counted as a repeat later in the
                // walk.
                seen.Add(item.instanceId);
                fixedNum++;
            }
        }
        return fixedNum;
    }

    /// <summary>存档里所有物品：包裹、仓库、角色装备、战车孔位/电脑/引擎/货仓/炮弹</summary>
    private static IEnumerable<ItemInstance> AllItems(SavePlayer sp)
    {
        var lists = new List<IEnumerable<ItemInstance>> { sp.items, sp.warehouseList };
        if (sp.actors != null)
        {
            foreach (var a in sp.actors)
            {
                if (a != null) lists.Add(a.equiped);
            }
        }
        if (sp.tanks != null)
        {
            foreach (var t in sp.tanks)
            {
                if (t == null) continue;
                lists.Add(t.holes);
                lists.Add(t.computer);
                lists.Add(t.engine);
                lists.Add(t.items);
                lists.Add(t.ammos);
            }
        }
        // As an iterator, nothing here runs until the caller enumerates; null lists and null items
        // are skipped, and changing an item's id during the walk does not disturb it.
        foreach (var list in lists)
        {
            if (list == null) continue;
            foreach (var item in list)
            {
                if (item != null) yield return item;
            }
        }
    }
}
