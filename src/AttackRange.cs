/// <summary>
/// 指令的作用范围
/// </summary>
public enum AttackRange
{
    /// <summary>
    /// GetRandomTargetsForBC takes the whole group for AllEnemy, AllFriend and Self. Sector, Circle
    /// and Through also add units within 1.5 of the main target.
    /// </summary>
    SingleEnemy,//敌方单体
    SectorEnemy,//敌方扇形
    CircleEnemy,//敌方圆形
    ThroughEnemy,//敌方贯穿
    AllEnemy,//敌方全体
    Self,//自身
    SingleFriend,//我方单体
    AllFriend,//我方全体
}
