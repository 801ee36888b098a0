/// <summary>
/// 特技配置上的数值表：按特技等级取数值（一般第一个是百分比）
/// </summary>
public interface I_Number
{
    int[] GetNumber(int level);
}
