using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 联队战斗（队友同场 / PVP）的客户端状态。没有房间时一切按单人战：没有队友、没有远程单位、广播不发。
/// 房间、握手、快照与消息收发属于联队功能本身，这里只保存它们的状态并据此回答战斗流程的询问。
/// </summary>
public static class TeamBattleClient
{
    //---------------- 房间与队友 ----------------
    public static string CurrentRoomId = "";
    public static bool RoomConfirmed;
    public static bool IsHostMode = true;
    public static bool RemoteSyncMode;
    public static long RemoteAccountId;
    public static bool HasAbortPending;
    public static bool HasOfflineMate;

    //---------------- 入场握手 / 队伍快照 ----------------
    public static bool RemoteHelloArrived;
    public static long RemoteHelloAccountId;
    public static int RemoteHelloSeq;
    public static int RemoteSnapshotSeq;
    public static string RemoteSetupJson;
    public static string EncounterRejectTip;

    private static string _remoteSnapshot;
    private static bool _encounterRejected;
    private static float _remoteWaitFrom = -1f;
    private static float _inviteAt = -1f;
    private static float _setupArrivedAt = -1f;

    private static readonly HashSet<Battler> _localUnits = new HashSet<Battler>();

    /// <summary>在房间里且对面有人（有账号）才算有队友。</summary>
    public static bool HasRemoteMate
    {
        get { return !string.IsNullOrEmpty(CurrentRoomId) && RemoteAccountId != 0; }
    }

    public static bool MateGoneAway
    {
        get { return HasAbortPending || HasOfflineMate; }
    }

    public static bool RemoteSnapshotReady
    {
        get { return _remoteSnapshot != null; }
    }

    public static float RemoteWaitElapsed
    {
        get { return _remoteWaitFrom < 0f ? 0f : Time.unscaledTime - _remoteWaitFrom; }
    }

    //---------------- 单位归属 ----------------
    /// <summary>开战时记下本机建出的我方单位。</summary>
    public static void RegisterLocalUnits()
    {
        _localUnits.Clear();
        BattleManager bm = BattleManager.GetInstance();
        if (bm == null || bm.battlers == null)
        {
            return;
        }
        foreach (Battler b in bm.battlers)
        {
            if (b != null && b.battlerTeam == BattlerTeam.Player && b.remoteSpOwner == null)
            {
                _localUnits.Add(b);
            }
        }
    }

    public static bool IsMyUnit(Battler b)
    {
        return b != null && _localUnits.Contains(b);
    }

    /// <summary>由队友（或 PVP 对手）那一端操作的单位：按对方存档建出来的单位。</summary>
    public static bool IsRemoteControlled(Battler b)
    {
        return b != null && b.remoteSpOwner != null;
    }

    public static string WhoOf(Battler b)
    {
        if (b == null)
        {
            return "(无)";
        }
        string owner = IsRemoteControlled(b) ? "队友" + RemoteAccountId : (b.battlerTeam == BattlerTeam.Enemy ? "敌方" : "本机");
        return owner + "/" + BattleUnitId.KeyOf(b) + "/" + b.battlerName;
    }

    public static List<long> MemberIdsForServerDrop()
    {
        List<long> ids = new List<long>();
        if (HunterNet.NetSession.AccountId != 0)
        {
            ids.Add(HunterNet.NetSession.AccountId);
        }
        if (HasRemoteMate && !ids.Contains(RemoteAccountId))
        {
            ids.Add(RemoteAccountId);
        }
        return ids;
    }

    //---------------- 入场 ----------------
    public static void BeginRemoteWait()
    {
        _remoteWaitFrom = Time.unscaledTime;
    }

    public static string ConsumeRemoteSnapshot()
    {
        string s = _remoteSnapshot;
        _remoteSnapshot = null;
        return s;
    }

    /// <summary>读一次即清：本次遇敌被房间拒绝（队友正在开战）。</summary>
    public static bool ConsumeEncounterRejected()
    {
        bool r = _encounterRejected;
        _encounterRejected = false;
        return r;
    }

    public static float SecondsSinceInvite()
    {
        return _inviteAt < 0f ? 0f : Time.unscaledTime - _inviteAt;
    }

    public static float SecondsSinceSetupArrived()
    {
        return _setupArrivedAt < 0f ? 0f : Time.unscaledTime - _setupArrivedAt;
    }

    public static void TipGateOnHost(string tip)
    {
        if (string.IsNullOrEmpty(tip))
        {
            return;
        }
        BattleMsgPanel panel = BattleMsgPanel.GetInstance();
        if (panel != null)
        {
            panel.OpenAuto(tip, true, () => { }, 3f, false);
        }
    }

    public static void AskStateSync()
    {
        if (!HasRemoteMate)
        {
            return;
        }
        Debug.Log("[TeamBattle] 向主机请求整场状态同步 room=" + CurrentRoomId);
    }

    /// <summary>
    /// 战斗收尾：本场的入场数据全部作废，下一场不会误用（RemoteSyncMode 残留即此类问题）。
    /// </summary>
    public static void ReportBattleEnding()
    {
        RemoteSyncMode = false;
        RemoteSetupJson = null;
        _remoteSnapshot = null;
        RemoteHelloArrived = false;
        RemoteHelloSeq = 0;
        _remoteWaitFrom = -1f;
        _setupArrivedAt = -1f;
        _localUnits.Clear();
    }

    //---------------- 广播（没有队友时不发） ----------------
    private static void Post(string what)
    {
        if (!HasRemoteMate)
        {
            return;
        }
        Debug.Log("[TeamBattle] → " + CurrentRoomId + " " + what);
    }

    public static void BroadcastTurnStart(int turn)
    {
        Post("turnStart " + turn);
    }

    public static void BroadcastAct(Battler who, string kind, string actId = "", List<Battler> targets = null, int times = 1, int holeIndex = 0, string actionName = null)
    {
        Post("act " + WhoOf(who) + " " + kind + " " + actId + " x" + times + " 目标数=" + (targets != null ? targets.Count : 0));
    }

    public static void BeginDeferredPlayerAct(Battler who, string kind, string actId, int times, int holeIndex, string actionName, BattleCommand bc)
    {
        Post("act(待目标) " + WhoOf(who) + " " + kind + " " + actId);
    }

    public static void NoteActionTargetsResolved(BattleCommand bc)
    {
        if (bc == null || bc.targets == null)
        {
            return;
        }
        Post("targets " + WhoOf(bc.user) + " 目标数=" + bc.targets.Count);
    }

    public static void BroadcastBuff(Battler who, string buffId, bool remove, int turnLeft, int intensity, string animId, string remark)
    {
        Post("buff " + WhoOf(who) + " " + buffId + (remove ? " 移除" : " " + turnLeft + "/" + intensity));
    }

    public static void BroadcastCost(Battler who, string kind, string itemId, int left, int holeIndex)
    {
        Post("cost " + WhoOf(who) + " " + kind + " " + itemId + " 剩余=" + left);
    }

    public static void BroadcastHeal(Battler who, int hp, int add)
    {
        Post("heal " + WhoOf(who) + " hp=" + hp + " +" + add);
    }

    public static void BroadcastShieldBroken(Battler who)
    {
        Post("shieldBroken " + WhoOf(who));
    }

    public static void BroadcastUpdown(Battler who)
    {
        Post("updown " + WhoOf(who));
    }

    public static void BroadcastCmdWindow(string state, string note)
    {
        Post("cmdWindow " + state + " " + note);
    }

    public static void BroadcastSetup(string enemyGroup, bool isBoss, string enemyIds, string enemyNames)
    {
        Post("setup " + enemyGroup + " boss=" + isBoss + " " + enemyIds);
    }

    public static void BroadcastNoJoin(string reason)
    {
        Post("noJoin " + reason);
    }

    public static void BroadcastEnd(bool isWin, bool isAlive)
    {
        Post("end win=" + isWin + " alive=" + isAlive);
    }
}
