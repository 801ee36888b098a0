/// <summary>
/// 传奇敌人按星级放大数值的系数（0 星为 1）
/// </summary>
public static class StarConfig
{
    /// <summary>
    /// Each star adds 100% to HP, 30% to attack and 20% to defense: star 2 gives 3.0, 1.6 and 1.4.
    /// </summary>
    public static float HpFactor(int star)
    {
        return 1f + star * 1.0f;
    }

    public static float AtkFactor(int star)
    {
        return 1f + star * 0.3f;
    }

    public static float DefFactor(int star)
    {
        return 1f + star * 0.2f;
    }
}
