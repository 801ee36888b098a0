/*
 * Save-file record of one owned item; the table constructor fills kind and ammo from the item
 * table, and the helpers derive the display name and part defence from that table plus the affix
 * fields.
 */
using System;

/// <summary>
/// 存档里的一件物品（包裹、仓库、装备位、战车孔位/货仓都是它）
/// </summary>
[Serializable]
public class ItemInstance
{
    public string id;//物品表 id
    public int num = 1;
    public string instanceId;//装备唯一 id：服务端签发，离线先给本地 id
    public string dropToken;
    public string affixId;//词条
    public int affixStar;//词条星级
    public ItemType itemType;
    public TankEquipSituation tankSituation;//战车部件状态
    public int ammoNum = -1;//主炮/副炮剩余弹药，-1 为无限

    public ItemInstance()
    {
    }

    /// <summary>
    /// 按物品表建一件物品：种类取表里的，弹药装满（ammoNum 大于 0 时按给的数）。
    /// newInstanceId 为 true 时，需要唯一 id 的装备先拿一个本地 id。
    /// </summary>
    public ItemInstance(string id, int num, bool newInstanceId = true, int affixStar = 0, int ammoNum = 0)
    {
        this.id = id;
        this.num = num;
        this.affixStar = affixStar;
        ItemData data;
        // If the id is not in the table, itemType keeps its default, ammoNum stays -1 and no
        // instance id is given.
        if (DataUtil.TryGetItemData(id, out data))
        {
            itemType = data.itemType;
            // An ammoNum of zero or less means a full load taken from ammoMax, which may itself be
            // -1 for unlimited.
            this.ammoNum = ammoNum > 0 ? ammoNum : data.ammoMax;
            if (newInstanceId && NeedsInstanceId(itemType))
            {
                instanceId = ItemInstanceIdNormalizer.NewLocalId();
            }
        }
    }

    /// <summary>装备（人类武器防具、战车部件）每件都有唯一 id；消耗品、炮弹按数量叠放，不要 id。</summary>
    public static bool NeedsInstanceId(ItemType itemType)
    {
        return DataUtil.IsHumanEquip(itemType) || (DataUtil.IsTankItem(itemType) && itemType != ItemType.TankAmmo);
    }

    /// <summary>战斗中能否使用（按物品表）</summary>
    internal bool canUseInBattle
    {
        get
        {
            ItemData data;
            return DataUtil.TryGetItemData(id, out data) && data.canUseInBattle;
        }
    }

    /// <summary>显示名：带词条时为「词条名+物品名+星」，按星级上色</summary>
    internal string GetShowName()
    {
        string name = StringUtil.GetNameById(id);
        if (string.IsNullOrEmpty(affixId))
        {
            return name;
        }
        string showName = StringUtil.GetNameById(affixId) + name;
        // One star per affix level, e.g. affixStar 2 appends "★★"; items without an affix skip
        // both the stars and the colouring.
        for (int i = 0; i < affixStar; i++)
        {
            showName += "★";
        }
        return StringUtil.GetQualityColorText(showName, affixStar);
    }

    /// <summary>
    /// 部件防御：表里的 def，装甲词条每星加 10%（向下取整）。表里没有的物品为 0。
    /// </summary>
    internal int GetEngineDef()
    {
        ItemData data;
        if (!DataUtil.TryGetItemData(id, out data))
        {
            return 0;
        }
        int def = data.def;
        if (BuffID.affix_zhuangjia.Equals(affixId) && affixStar > 0)
        {
            // Integer math rounds down: def 25 at three stars gives 25 * 13 / 10 = 32.
            def = def * (10 + affixStar) / 10;
        }
        return def;
    }
}
