/// <summary>
/// 战斗指令的来源类型
/// </summary>
public enum BattleCommanType
{
    /// <summary>
    /// Enemy commands from NewEnemyCommands also use this type.
    /// </summary>
    Human,//步兵攻击（再动记录用）
    HumanWeapon,//人类武器
    HumanSkill,//人类特技
    HumanItem,//人类道具
    TankWeapon,//战车武器
    TankAmmo,//战车炮弹
    TankComputer,//战车电脑
    Fangyu,//防御
    Yanhu,//掩护
    Escape,//逃跑
    /// <summary>
    /// Used for sleeping or unaware enemies; HandleActionEnemy only shows bcText and moves on.
    /// </summary>
    Idel,//发呆
}
