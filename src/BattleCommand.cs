/*
 * One battle command: who acts, with what, on whom and for how many rounds. The static NewFor*
 * factories build a command per menu entry, and they all go through New, so each one starts as
 * player-set. Item-based commands take distance type, range and round count from the item data.
 * FilterTargets cleans target lists for later use, and CheckCanUse tests skill uses, ammo, damage
 * and counts before the command runs.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 一条战斗指令：谁、用什么（武器/炮弹/电脑/道具/特技）、打谁、打几轮。
/// 菜单翻页时由 NewFor* 生成，玩家选目标后进入指令队列，轮到时由 BattleManager 执行。
/// </summary>
public class BattleCommand
{
    public Battler user;
    public List<Battler> targets = new List<Battler>();
    public BattleCommanType originType;
    public string originId = "";//物品或特技 id，徒手为空
    public ItemInstance itemInstance;
    public SkillInstance skillInstance;
    public SkillInstance originSkillForUseTime;//执行时扣一次使用次数的特技
    public int holeIndex;//战车武器所在孔位（炮弹走 0 号主炮）
    public bool isPlayerSet;//玩家下达的；协同/反击追加的为 false
    public WeaponDestanceType originDistanceType;
    public AttackRange originRange;
    public int originTimes = 1;//打击轮数
    public int originTimesMod = 1;//每几轮消耗一发弹药
    public string bcText = "";//菜单上显示的文字

    //===================================生成指令===================================
    internal static BattleCommand NewForHumanWeapon(Battler user, ItemInstance itemInstance)
    {
        // A non-null weapon takes the item path. Bare hands get close range and keep the default
        // range, the first enum member SingleEnemy.
        if (itemInstance != null)
        {
            return NewForItem(user, BattleCommanType.HumanWeapon, itemInstance);
        }
        //徒手
        var bc = New(user, BattleCommanType.HumanWeapon);
        bc.originDistanceType = WeaponDestanceType.Close;
        bc.bcText = "徒手";
        return bc;
    }

    internal static BattleCommand NewForTankWeapon(Battler user, ItemInstance itemInstance, int holeIndex)
    {
        var bc = NewForItem(user, BattleCommanType.TankWeapon, itemInstance);
        bc.holeIndex = holeIndex;
        // 弹药数为负表示不限弹药，不显示
        if (itemInstance.ammoNum >= 0)
        {
            bc.bcText += " " + itemInstance.ammoNum;
        }
        return bc;
    }

    internal static BattleCommand NewForTankComputer(Battler user, ItemInstance itemInstance, ItemData itemData)
    {
        return NewForItem(user, BattleCommanType.TankComputer, itemInstance);
    }

    /// <summary>
    /// 炮弹用主炮（0 号孔）发射
    /// </summary>
    internal static BattleCommand NewForAmmo(Battler user, ItemInstance itemInstance)
    {
        var bc = NewForItem(user, BattleCommanType.TankAmmo, itemInstance);
        bc.bcText += " x" + itemInstance.num;
        return bc;
    }

    internal static BattleCommand NewForHumanItem(Battler user, ItemInstance itemInstance)
    {
        var bc = NewForItem(user, BattleCommanType.HumanItem, itemInstance);
        bc.bcText += " x" + itemInstance.num;
        return bc;
    }

    /// <summary>
    /// 特技：猎人特技（hunter_，如狙击）在车上时借用第一件战车武器出手，执行时由战车武器分支扣特技次数；
    /// 其余是人类特技，执行特技配置上的行动脚本。
    /// </summary>
    internal static BattleCommand NewForSkill(Battler user, SkillInstance skillInstance)
    {
        DataUtil.TryGetSkillConfig(skillInstance.id, out var skillConfig);
        // A hunter_ skill used while in a tank becomes a tank-weapon command on the first tank
        // weapon. If the tank has no weapon, it falls through to the human-skill path.
        if (skillInstance.id.StartsWith("hunter_") && user.tankStat != null)
        {
            (ItemInstance weapon, int hole) = user.tankStat.GetFirstTankWeaponItemInstance();
            if (weapon != null)
            {
                var tbc = NewForTankWeapon(user, weapon, hole);
                // originId stays the weapon's id, and only skillInstance records the skill, which
                // the TankWeapon branch of CheckCanUse checks for remaining uses.
                tbc.skillInstance = skillInstance;
                tbc.bcText = StringUtil.GetNameById(skillInstance.id) + " " + skillInstance.useTimesLeft;
                return tbc;
            }
        }
        var bc = New(user, BattleCommanType.HumanSkill);
        bc.originId = skillInstance.id;
        bc.skillInstance = skillInstance;
        bc.originSkillForUseTime = skillInstance;
        bc.bcText = StringUtil.GetNameById(skillInstance.id) + " " + skillInstance.useTimesLeft;
        // Without a skill config the range stays at the default SingleEnemy.
        if (skillConfig != null)
        {
            bc.originRange = skillConfig.attackRange;
        }
        return bc;
    }

    internal static BattleCommand NewForFangyu(Battler user)
    {
        var bc = New(user, BattleCommanType.Fangyu);
        bc.originRange = AttackRange.Self;
        bc.bcText = "防御";
        return bc;
    }

    internal static BattleCommand NewForYanhu(Battler user)
    {
        var bc = New(user, BattleCommanType.Yanhu);
        bc.originRange = AttackRange.Self;
        bc.bcText = "掩护";
        return bc;
    }

    private static BattleCommand New(Battler user, BattleCommanType type)
    {
        var bc = new BattleCommand();
        bc.user = user;
        bc.originType = type;
        // Every factory path passes through here, so any command built by this class starts
        // player-set.
        bc.isPlayerSet = true;
        return bc;
    }

    /// <summary>
    /// 用物品的指令：显示物品名，射程、作用范围和打击轮数来自物品配置
    /// </summary>
    private static BattleCommand NewForItem(Battler user, BattleCommanType type, ItemInstance itemInstance)
    {
        var bc = New(user, type);
        bc.itemInstance = itemInstance;
        bc.originId = itemInstance.id;
        bc.bcText = StringUtil.GetNameById(itemInstance.id);
        // When there is no item data, the distance type and range keep their defaults and
        // originTimes stays 1. An atkTimes of 0 or less also becomes 1.
        if (DataUtil.TryGetItemData(itemInstance.id, out var itemData) && itemData != null)
        {
            bc.originDistanceType = itemData.weaponDistanceType;
            bc.originRange = itemData.attackRange;
            bc.originTimes = Mathf.Max(1, itemData.atkTimes);
        }
        return bc;
    }

    //===================================检查===================================
    /// <summary>
    /// 去掉已不在场（空、失活、已死）的目标，重复的只留一个。返回新列表。
    /// </summary>
    internal static List<Battler> FilterTargets(List<Battler> targets)
    {
        var ret = new List<Battler>();
        // A null input gives an empty list, never null.
        if (targets == null) return ret;
        foreach (var t in targets)
        {
            if (t == null || !t.gameObject.activeInHierarchy || t.GetHp() <= 0) continue;
            // Duplicates are dropped while the first-seen order is kept.
            if (!ret.Contains(t)) ret.Add(t);
        }
        return ret;
    }

    /// <summary>
    /// 指令现在能不能用（次数、弹药、损坏、数量）。showTip 时把不能用的原因显示在战斗消息框。
    /// </summary>
    internal bool CheckCanUse(bool showTip)
    {
        string why = null;
        // Commands without an id, such as bare hands, defend and cover, use their menu text as the
        // name.
        string name = string.IsNullOrEmpty(originId) ? bcText : StringUtil.GetNameById(originId);
        // Only the cases below can fail. Any other type, including HumanWeapon, Fangyu and Yanhu,
        // always returns true. Within a case, the first failing condition becomes the message.
        switch (originType)
        {
            case BattleCommanType.HumanSkill:
                if (originSkillForUseTime != null && originSkillForUseTime.useTimesLeft <= 0) why = name + "的使用次数已用完！";
                break;
            case BattleCommanType.TankWeapon:
                // Only ammoNum exactly 0 blocks the weapon; a negative value means unlimited and
                // passes.
                if (user.tankStat == null) why = "没有乘坐战车！";
                else if (itemInstance.tankSituation == TankEquipSituation.Broken) why = string.Format("{0}被破坏，无法使用！", name);
                else if (itemInstance.ammoNum == 0) why = string.Format("{0}没有弹药，无法使用！", name);
                else if (skillInstance != null && skillInstance.useTimesLeft <= 0) why = StringUtil.GetNameById(skillInstance.id) + "的使用次数已用完！";
                break;
            case BattleCommanType.TankComputer:
                if (user.tankStat == null) why = "没有乘坐战车！";
                else if (itemInstance.tankSituation == TankEquipSituation.Broken) why = string.Format("{0}被破坏，无法使用！", name);
                break;
            // Shells need main-gun hole 0 to be present and not broken, besides a count above 0.
            case BattleCommanType.TankAmmo:
                if (user.tankStat == null) why = "没有乘坐战车！";
                else if (user.tankStat.holes[0] == null || user.tankStat.holes[0].tankSituation == TankEquipSituation.Broken) why = "主炮破坏，不能使用炮弹！";
                else if (itemInstance.num <= 0) why = string.Format("{0}已经用完了！", name);
                break;
            case BattleCommanType.HumanItem:
                if (itemInstance.num <= 0) why = string.Format("{0}已经用完了！", name);
                break;
        }
        if (why != null && showTip)
        {
            // The reason appears through BattleMsgPanel.OpenAuto with an empty callback, and the
            // result is still returned either way.
            BattleMsgPanel.GetInstance().OpenAuto(why, true, () => { }, 1f, false);
        }
        return why == null;
    }
}
