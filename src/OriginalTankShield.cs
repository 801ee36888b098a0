/// <summary>
/// 战车原装装甲：车体完好时挡住的伤害类型（毒气进不了车里）
/// </summary>
public static class OriginalTankShield
{
    /// <summary>
    /// Blocks only gas, and only while sp is above zero; null blocks nothing.
    /// </summary>
    internal static bool Protects(TankStat tankStat, DamageType type)
    {
        if (tankStat == null || tankStat.sp <= 0) return false;
        return type == DamageType.Gas;
    }
}
