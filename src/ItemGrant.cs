/*
 * Routes granted item instances. Items whose item data has a tank item type go to the save's
 * warehouse list, and all others go to the player through ItemUtil. An unknown id or missing item
 * data counts as non-tank.
 */
using UnityEngine;

public static class ItemGrant
{
    public static bool IsTankEquip(string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return false;

        var itemDataDic = DataUtil.itemDataDic;
        if (itemDataDic == null) return false;

        if (!itemDataDic.TryGetValue(itemId, out var data) || data == null) return false;
        return DataUtil.IsTankItem(data.itemType);
    }

    public static void GrantToBagOrWarehouse(ItemInstance item)
    {
        if (item == null || string.IsNullOrEmpty(item.id)) return;
        if (IsTankEquip(item.id)) { GrantToWarehouse(item); return; }
        ItemUtil.AddItemInstanceToPlayer(item);
    }

    public static void GrantToWarehouse(ItemInstance item)
    {
        if (item == null || string.IsNullOrEmpty(item.id)) return;
        var sp = SaveManager.GetSavePlayer();
        if (sp == null)
        {
            Debug.LogWarning($"[ItemGrant] 无法入仓库：SavePlayer 为空 {item.id}");
            return;
        }
        // OnTujianItem runs before the item is added to warehouseList; with no save, the item is
        // only logged and not stored.
        sp.OnTujianItem(item);
        sp.warehouseList.Add(item);
    }
}
