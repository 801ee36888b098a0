/// <summary>
/// 物品进出包裹
/// </summary>
public static partial class ItemUtil
{
    /// <summary>放进包裹：不需要唯一 id 的物品和同 id 的叠在一起，装备单独一格；并登记图鉴</summary>
    internal static void AddItemInstanceToPlayer(ItemInstance item)
    {
        var sp = SaveManager.GetSavePlayer();
        if (sp == null || item == null || string.IsNullOrEmpty(item.id)) return;
        // The collection record is updated before stacking, so items merged into a stack are
        // registered too.
        sp.OnTujianItem(item);
        if (!ItemInstance.NeedsInstanceId(item.itemType))
        {
            foreach (var it in sp.items)
            {
                // Only affix-free stacks merge, into the first match; the passed item object
                // itself is then not stored, only its count is added.
                if (it != null && it.id == item.id && string.IsNullOrEmpty(it.affixId) && string.IsNullOrEmpty(item.affixId))
                {
                    it.num += item.num;
                    return;
                }
            }
        }
        // Equipment, affixed items and items with no stack to join get their own entry.
        sp.items.Add(item);
    }

    /// <summary>
    /// 取得一件物品，可指定词条（星级按敌人等级/传奇度：1 + 传奇度 + 等级/20，最多 5 星）。
    /// 联机时装备先经 EquipmentGrantClient 到服务端登记，拿到服务端的实例 id 和词条；登记不到走 onFail，本地不给。
    /// 离线或不需要唯一 id 的物品本地直给。onDone 收到至少一件。
    /// </summary>
    internal static void GrantAffixEquipment(string src, string itemId, string affixId, int enemyLevel, int enemyLegend,
        System.Action<System.Collections.Generic.List<ItemInstance>> onDone, System.Action onFail)
    {
        var local = new ItemInstance(itemId, 1);
        if (!string.IsNullOrEmpty(affixId))
        {
            local.affixId = affixId;
            // For example level 45 and legend 1 give 1 + 1 + 2 = 4 stars; level 100 and legend 2
            // give 8, capped to 5.
            local.affixStar = System.Math.Min(5, 1 + enemyLegend + enemyLevel / 20);
        }
        // The local item is used only offline or for stackable kinds; online equipment comes
        // entirely from the server's reply.
        if (!SaveManager.OnlineMode || !ItemInstance.NeedsInstanceId(local.itemType))
        {
            onDone(new System.Collections.Generic.List<ItemInstance> { local });
            return;
        }
        var ask = new EquipmentGrantClient.Ask(itemId, 1);
        ask.affixId = affixId ?? "";
        ask.enemyLevel = enemyLevel;
        ask.enemyLegend = enemyLegend;
        EquipmentGrantClient.Grant(src, new System.Collections.Generic.List<EquipmentGrantClient.Ask> { ask }, granted =>
        {
            // A null reply means the server did not grant; nothing is given locally.
            if (granted == null) onFail();
            else onDone(granted);
        });
    }

    /// <summary>用掉一个（道具、炮弹）：数量减一，用完从所在的列表里拿掉</summary>
    internal static void UseOne(System.Collections.Generic.List<ItemInstance> list, ItemInstance item)
    {
        item.num--;
        // Removal is by reference, so the caller must pass the very instance held in list.
        if (item.num <= 0)
        {
            list.Remove(item);
        }
    }

    /// <summary>人类用的物品（进包裹）；战车用品进仓库/货仓</summary>
    internal static bool IsHumanItem(ItemType itemType)
    {
        return !DataUtil.IsTankItem(itemType);
    }
}
