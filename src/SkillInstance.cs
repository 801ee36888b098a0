/*
 * Saved skill state. The use-count limit is recomputed from the skill config on each call, so it
 * follows the skill's current level and config.
 */
using System;

/// <summary>
/// 角色学会的一个特技（等级和剩余使用次数存档）
/// </summary>
[Serializable]
public class SkillInstance
{
    public string id;
    public int skillLevel = 1;
    public SkillType type;
    public int useTimesLeft;//剩余使用次数

    public SkillInstance()
    {
    }

    public SkillInstance(string id)
    {
        this.id = id;
        SkillConfig config;
        if (DataUtil.TryGetSkillConfig(id, out config))
        {
            type = config.type;
        }
        InitUseTimes();
    }

    /// <summary>使用次数上限：表里的次数 + 每升一级多 1 次</summary>
    internal int GetUseTimesMax()
    {
        SkillConfig config;
        if (!DataUtil.TryGetSkillConfig(id, out config))
        {
            return 0;
        }
        // A table value of 3 at skill level 4 gives 6; an unknown id gives 0.
        return config.useTimes + skillLevel - 1;
    }

    /// <summary>回满使用次数</summary>
    internal void InitUseTimes()
    {
        useTimesLeft = GetUseTimesMax();
    }

    /// <summary>回复 n 次，不超过上限</summary>
    internal void RecoverUseTimes(int n)
    {
        // With max 6, 5 left and n = 3, the result is 6.
        useTimesLeft = Math.Min(GetUseTimesMax(), useTimesLeft + n);
    }
}
