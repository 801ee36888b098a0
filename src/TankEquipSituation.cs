/// <summary>
/// 战车底盘/部件状态
/// </summary>
public enum TankEquipSituation
{
    Normal,//正常
    Damaged,//受损
    Broken,//破坏
}
