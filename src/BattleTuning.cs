/// <summary>
/// 战斗调参：数值平衡用的系数，开服/地城时可改写
/// </summary>
public static class BattleTuning
{
    /// <summary>
    /// These are static: a change lasts until something writes the field again.
    /// </summary>
    public static float EnemyPowerScale = 1f;//敌方战斗力系数
    public static float OverflowToActorRate = 0.5f;//战车装甲击穿后溢出伤害转到角色 HP 的比率
    public static float GoldDamageScale = 1f;//每 1 万金/1 千名声，受到伤害加成的百分点
    public static float GoldDamageCapPct = 50f;//上面加成的上限（百分点），<=0 不封顶
    public static float ZhongzhanProcRate = 0.3f;//重斩词条的触发率
    public static float TankPartHpScale = 2f;//战车部件 HP 系数
    public static float TankDipanHpScale = 2f;//战车底盘 HP 系数
    public static int DungeonLootStarMax;//地城掉落星级上限，>0 表示本场是地城战
}
