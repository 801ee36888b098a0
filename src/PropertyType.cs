/// <summary>
/// 敌人数值种类（按传奇星级/周目放大）
/// </summary>
public enum PropertyType
{
    HP,
    ATK,
    DEF,
}
