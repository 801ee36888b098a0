/// <summary>
/// 物品种类：Human 开头的进包裹，Tank 开头的是战车用品（进仓库/货仓）
/// </summary>
public enum ItemType
{
    HumanWeapon,//人类武器（装备位 0-2）
    HumanArmor,//人类防具（装备位 3 以后，4 是带盾值的防具）
    HumanRecover,//回复道具
    HumanBattle,//战斗道具
    HumanOther,//任务/杂物
    TankMain,//主炮
    TankSecond,//副炮
    TankSpecial,//S-E
    TankComputer,//电脑
    TankEngine,//引擎
    /// <summary>
    /// Excluded from NeedsInstanceId, so it stacks by count.
    /// </summary>
    TankAmmo,//特殊炮弹
}
