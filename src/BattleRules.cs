/// <summary>
/// 本场战斗的规则开关：友谊战（战后回滚到战前现状、不记胜负）与 PVP（敌方是对手的真人队伍）。
/// 由约战流程在开战前设置；普通遇敌时全为默认值。
/// </summary>
public static class BattleRules
{
    public static bool Friendly;
    public static bool PvpMode;
    public static long PvpOppAccount;
    public static string PvpOppTeamJson;
    public static bool PvpOppReady;

    /// <summary>友谊战收尾：规则复位，下一场按普通战斗。</summary>
    public static void ClearFriendly()
    {
        Friendly = false;
        // The PvP fields are reset here too, so after this call every field in this class is back
        // at its default.
        PvpMode = false;
        PvpOppAccount = 0;
        PvpOppTeamJson = null;
        PvpOppReady = false;
    }
}
