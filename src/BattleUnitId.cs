/// <summary>
/// 战斗单位的稳定标识：我方按角色 id（远程队友带账号），敌方按怪 id + 本场序号。
/// </summary>
public static class BattleUnitId
{
    public static string KeyOf(Battler b)
    {
        if (b == null)
        {
            return "";
        }
        if (b.actorStat != null)
        {
            if (b.remoteSpOwner != null)
            {
                // The account prefix keeps a remote teammate's key distinct from a local actor
                // with the same id.
                return "R:" + TeamBattleClient.RemoteAccountId + ":" + b.actorStat.id;
            }
            return (b.battlerTeam == BattlerTeam.Enemy ? "PE:" : "P:") + b.actorStat.id;
        }
        // battleSeq separates several copies of the same monster.
        return "E:" + b.id + "#" + b.battleSeq;
    }
}
