/// <summary>
/// 武器的攻击距离
/// </summary>
public enum WeaponDestanceType
{
    Far,//远程
    Close,//近身
}
