/// <summary>
/// 调试开关
/// </summary>
public static class GameSetting
{
    public static bool MUST_MEET_LEGEND = false;//每场必遇传奇敌人
}
