/// <summary>
/// 敌人的种类（词条/道具按种类加成，例如对怪物、对机械）
/// </summary>
public enum BattlerType
{
    Monster,//怪物
    Mechanical,//机械
    Tank,//战车
}
