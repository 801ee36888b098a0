/// <summary>
/// 特技种类：Auto/Relation/Repair 不出现在战斗指令里
/// </summary>
public enum SkillType
{
    Normal,//主动特技
    Auto,//自动发动
    Relation,//羁绊
    Repair,//修理（地图用）
}
