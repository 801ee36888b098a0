/// <summary>
/// 运行时可改的上限（开服配置/热更可改写）
/// </summary>
public static class RuntimeTuning
{
    public static bool MaxLevelEnabled = true;//是否封顶
    public static int MaxLevel = 99;//等级上限

    /// <summary>封顶后最多存的经验：刚到封顶等级时的累计经验</summary>
    public static int MaxLevelExpCap
    {
        // Recomputed on every read, so it follows later changes to MaxLevel.
        get { return DataUtil.GetExpMax(MaxLevel - 1); }
    }

    /// <summary>把存档里超过上限的角色压回上限（等级和经验）</summary>
    public static void ClampSaveToMaxLevel(SavePlayer sp)
    {
        // Does nothing when the cap is off. Level 120 with MaxLevel 99 becomes 99, and exp above
        // MaxLevelExpCap is then cut down to it. Actors below the cap keep their exp.
        if (!MaxLevelEnabled || sp == null || sp.actors == null) return;
        foreach (var actor in sp.actors)
        {
            if (actor == null) continue;
            if (actor.level > MaxLevel)
            {
                actor.level = MaxLevel;
            }
            if (actor.level >= MaxLevel && actor.exp > MaxLevelExpCap)
            {
                actor.exp = MaxLevelExpCap;
            }
        }
    }
}
