/// <summary>
/// 战斗单位所属的一方
/// </summary>
public enum BattlerTeam
{
    Player,//我方
    Enemy,//敌方
}
