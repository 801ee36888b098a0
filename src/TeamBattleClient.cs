/*
 * Keeps the client-side state of a two-member room and translates between that state and TeamFrame
 * messages. JoinRoom and LeaveRoom set or clear the room id and the other member's account.
 * HandlePush routes each pushed frame by its type: membership changes, the entry handshake (invite
 * answered with hello and snapshot, challenge answered with accept, then setup or noJoin),
 * commands uploaded to the host, and every other type into TeamBattleRemote's replay queue. On the
 * host, events leave through Post, which sends only when IsHostMode is set and a mate exists. Post
 * first flushes any deferred action, so frames go out in the order of the calls.
 * ReportBattleEnding resets the entry state after each battle.
 */
using System.Collections.Generic;
using HunterNet;
using UnityEngine;

/// <summary>
/// 联队战斗（队友同场 / PVP）的客户端：房间（进房、离开、成员进出）、入场握手与队伍快照、约战，
/// 以及主机发给参战端的事件流。没有房间时一切按单人战：没有队友、没有远程单位、广播不发。
/// 遇敌的一方是主机（IsHostMode），邀请队友入场；应邀的一方是参战端，镜像主机的战斗（RemoteSyncMode）。
/// </summary>
public static class TeamBattleClient
{
    //---------------- 房间与队友 ----------------
    public static string CurrentRoomId = "";
    /// <summary>
    /// Set only by a successful join response and cleared by LeaveRoom.
    /// </summary>
    public static bool RoomConfirmed;
    /// <summary>
    /// Defaults to true. BeginInviteWait sets it to false; EndInviteWait, OnChallengeAccepted and
    /// ReportBattleEnding set it back to true.
    /// </summary>
    public static bool IsHostMode = true;
    /// <summary>
    /// Set when the host's setup arrives and cleared by ReportBattleEnding. While it is set,
    /// EndInviteWait does nothing, so a leave or drop after entry does not open the map dialog.
    /// </summary>
    public static bool RemoteSyncMode;
    /// <summary>
    /// Zero means no other member; HasRemoteMate and UnitRef both read it.
    /// </summary>
    public static long RemoteAccountId;
    /// <summary>
    /// These two flags are only ever OR-ed on by leave or drop pushes. A join push, JoinRoom or
    /// LeaveRoom clears them.
    /// </summary>
    public static bool HasAbortPending;
    public static bool HasOfflineMate;

    //---------------- 入场握手 / 队伍快照 ----------------
    public static bool RemoteHelloArrived;
    /// <summary>
    /// The seq fields carry the participant's _answerSeq, so the hello and the snapshot of one
    /// answer have the same number.
    /// </summary>
    public static long RemoteHelloAccountId;
    public static int RemoteHelloSeq;
    public static int RemoteSnapshotSeq;
    public static string RemoteSetupJson;
    /// <summary>
    /// Set only from a reject frame that arrives while this end's entry gate is waiting. The reject
    /// sent by OnInvite has no text, so this can be null.
    /// </summary>
    public static string EncounterRejectTip;

    /// <summary>
    /// Team JSON after unpacking. A non-null value means the snapshot is ready. It is filled by a
    /// snapshot frame or an accept frame, and emptied by ConsumeRemoteSnapshot or
    /// ReportBattleEnding.
    /// </summary>
    private static string _remoteSnapshot;
    private static bool _encounterRejected;
    /// <summary>
    /// A negative value means the timer has not started; the matching elapsed getters then return
    /// 0.
    /// </summary>
    private static float _remoteWaitFrom = -1f;
    private static float _inviteAt = -1f;
    private static float _setupArrivedAt = -1f;

    /// <summary>
    /// Player units this end built itself at battle start; IsMyUnit checks membership here.
    /// </summary>
    private static readonly HashSet<Battler> _localUnits = new HashSet<Battler>();

    /// <summary>
    /// Incremented on each invite or challenge this end answers.
    /// </summary>
    private static int _answerSeq;
    private static bool _challengePending;
    private static bool _challengeFriendly;
    // 还没有目标的行动：等 NoteActionTargetsResolved 带上实际目标再发
    private static TeamFrame _deferredAct;
    private static BattleCommand _deferredBc;

    /// <summary>在房间里且对面有人（有账号）才算有队友。</summary>
    public static bool HasRemoteMate
    {
        // An empty room id gives false even if a stale RemoteAccountId is still nonzero.
        get { return !string.IsNullOrEmpty(CurrentRoomId) && RemoteAccountId != 0; }
    }

    /// <summary>队友离开或掉线，或本机已不在房间里（自己离开、断线）。</summary>
    public static bool MateGoneAway
    {
        get { return HasAbortPending || HasOfflineMate || !HasRemoteMate; }
    }

    public static bool RemoteSnapshotReady
    {
        get { return _remoteSnapshot != null; }
    }

    public static float RemoteWaitElapsed
    {
        // Uses unscaled time, so pausing or slowing the game does not stretch the wait.
        get { return _remoteWaitFrom < 0f ? 0f : Time.unscaledTime - _remoteWaitFrom; }
    }

    //---------------- 房间（组队面板调用） ----------------
    /// <summary>进房：服务端确认后记下房间号与房间里的另一名成员。</summary>
    public static void JoinRoom(string roomId)
    {
        NetManager nm = NetManager.Instance;
        // Without a connection or a room id, nothing is sent and the local state is left
        // unchanged.
        if (nm == null || !nm.Connected || string.IsNullOrEmpty(roomId))
        {
            return;
        }
        nm.Client.Send(NetMsgId.RoomJoinReq, new RoomJoinReq { roomId = roomId }, resp =>
        {
            if (resp == null || resp.code != 0)
            {
                Debug.LogWarning("[TeamBattle] 进房失败 room=" + roomId + " " + (resp != null ? resp.msg : ""));
                return;
            }
            RoomJoinResult result = JsonUtility.FromJson<RoomJoinResult>(resp.data);
            CurrentRoomId = result.roomId;
            RoomConfirmed = true;
            // The mate is cleared before the member list is scanned. If the list holds only this
            // account, the room has no mate. If it holds several other accounts, the last one is
            // kept.
            RemoteAccountId = 0;
            HasAbortPending = false;
            HasOfflineMate = false;
            foreach (long id in result.members)
            {
                if (id != NetSession.AccountId)
                {
                    RemoteAccountId = id;
                }
            }
            Debug.Log("[TeamBattle] 已进房 room=" + CurrentRoomId + " 队友=" + RemoteAccountId);
        });
    }

    /// <summary>离开房间：服务端告诉另一名成员，本机回到单人。</summary>
    public static void LeaveRoom()
    {
        NetManager nm = NetManager.Instance;
        if (nm != null && nm.Connected && !string.IsNullOrEmpty(CurrentRoomId))
        {
            // The server is told only when the connection is up, but the local state below is
            // reset in every case.
            nm.Client.SendRealtime(NetMsgId.RoomLeaveReq, null);
        }
        CurrentRoomId = "";
        RoomConfirmed = false;
        RemoteAccountId = 0;
        HasAbortPending = false;
        HasOfflineMate = false;
    }

    /// <summary>约战（PVP）：向房间另一名成员发起；对方回以整队快照后，双方各以对方的队伍为敌开战。</summary>
    public static void Challenge(bool friendly)
    {
        // The pending flag is what allows OnChallengeAccepted to act. The flag is set even when
        // Send drops the frame because there is no mate.
        _challengePending = true;
        _challengeFriendly = friendly;
        Send(new TeamFrame { type = "challenge", on = friendly });
    }

    /// <summary>房间推送（op 9004）：成员进出，或另一名成员发来的一帧。</summary>
    public static void HandlePush(NetMsg msg)
    {
        TeamFrame f = JsonUtility.FromJson<TeamFrame>(msg.data);
        if (f == null)
        {
            return;
        }
        switch (f.type)
        {
            case "join":
                Debug.Log("[TeamBattle] 队友进房 room=" + CurrentRoomId + " acc=" + f.from);
                RemoteAccountId = f.from;
                HasAbortPending = false;
                HasOfflineMate = false;
                break;
            case "leave":
            case "drop":
                Debug.Log("[TeamBattle] 队友" + (f.type == "leave" ? "离开房间" : "掉线") + " acc=" + f.from);
                // The flags are combined with OR, so a drop that follows a leave keeps both set;
                // only join clears them.
                HasAbortPending |= f.type == "leave";
                HasOfflineMate |= f.type == "drop";
                // This has an effect only on a participant that is still waiting for setup.
                EndInviteWait(f.type == "leave" ? "队友已离开房间" : "队友已掉线");
                break;
            case "invite":
                OnInvite();
                break;
            case "challenge":
                OnChallenge(f);
                break;
            case "reject":
                // 只在本机入场门还在等时算数，过期的拒绝不影响下一场
                if (_remoteWaitFrom >= 0f)
                {
                    _encounterRejected = true;
                    EncounterRejectTip = f.text;
                }
                break;
            case "hello":
                RemoteHelloArrived = true;
                RemoteHelloSeq = f.seq;
                RemoteHelloAccountId = f.from;
                break;
            case "snapshot":
                _remoteSnapshot = TeamSnapshotZip.Unpack(f.text);
                RemoteSnapshotSeq = f.seq;
                break;
            case "accept":
                OnChallengeAccepted(f);
                break;
            case "setup":
                OnSetup(f);
                break;
            case "noJoin":
                EndInviteWait(f.text);
                break;
            case "upload":
                TeamBattleRemote.OnUpload(f);
                break;
            case "cancel":
                TeamBattleRemote.OnCancel(f);
                break;
            case "updown":
                TeamBattleRemote.OnUpdown(f);
                break;
            case "askState":
                // Only the host answers. It reports turn 0 when no BattleManager exists.
                if (IsHostMode && HasRemoteMate)
                {
                    Post(StateFrame("state", BattleManager.GetInstance() != null ? BattleManager.GetInstance().turnNum : 0));
                }
                break;
            default:
                // 主机的事件流：参战端按到达顺序回放
                TeamBattleRemote.Enqueue(f);
                break;
        }
    }

    /// <summary>发给房间另一名成员（没有队友时不发）。</summary>
    internal static void Send(TeamFrame f)
    {
        NetManager nm = NetManager.Instance;
        // Every outgoing frame passes through this check, so with no mate or no connection all
        // sends are silent no-ops.
        if (!HasRemoteMate || nm == null || !nm.Connected)
        {
            return;
        }
        nm.Client.SendRealtime(NetMsgId.RoomRelayReq, f);
    }

    //---------------- 参战端：应邀 / 应战 ----------------
    private static void OnInvite()
    {
        // An invite that arrives outside a room is ignored without reply.
        if (string.IsNullOrEmpty(CurrentRoomId))
        {
            return;
        }
        GameManager gm = GameManager.GetInstance();
        if (gm != null && gm.BattleSceneBusy())
        {
            // 自己正在开战：对方这次遇敌不算数
            Send(new TeamFrame { type = "reject" });
            return;
        }
        // BeginInviteWait increments _answerSeq first, so the hello and the snapshot both carry
        // the new number.
        BeginInviteWait(gm);
        Send(new TeamFrame { type = "hello", seq = _answerSeq });
        Send(new TeamFrame { type = "snapshot", seq = _answerSeq, text = PackMyTeam() });
    }

    private static void OnChallenge(TeamFrame f)
    {
        GameManager gm = GameManager.GetInstance();
        if (gm != null && gm.BattleSceneBusy())
        {
            Debug.Log("[PVP] 正在战斗，不接受约战 acc=" + f.from);
            return;
        }
        // The PVP rules are set before waiting. The opponent team JSON stays null until the host's
        // setup.
        BattleRules.PvpMode = true;
        BattleRules.PvpOppAccount = f.from;
        BattleRules.PvpOppTeamJson = null;   // 对手的队伍随主机的 setup 到
        BattleRules.Friendly = f.on;
        BeginInviteWait(gm);
        Send(new TeamFrame { type = "accept", seq = _answerSeq, text = PackMyTeam() });
    }

    /// <summary>应邀：本机成为参战端，地图停住，等主机的 setup（或 noJoin）。</summary>
    private static void BeginInviteWait(GameManager gm)
    {
        // From here until setup or EndInviteWait this end counts as a participant, and Enqueue
        // starts keeping host frames.
        IsHostMode = false;
        TeamBattleRemote.IsEntryCancelled = false;
        _inviteAt = Time.unscaledTime;
        _answerSeq++;
        if (gm != null)
        {
            // The map stays paused until EndInviteWait's dialog clears this, or the battle starts.
            gm.isPause = true;
        }
    }

    /// <summary>约战方：对手回了整队快照 → 以对手的队伍为敌开战（本机是主机）。</summary>
    private static void OnChallengeAccepted(TeamFrame f)
    {
        // An accept is ignored unless this end issued a challenge, and each challenge consumes one
        // accept.
        if (!_challengePending)
        {
            return;
        }
        _challengePending = false;
        string team = TeamSnapshotZip.Unpack(f.text);
        BattleRules.PvpMode = true;
        BattleRules.PvpOppAccount = f.from;
        BattleRules.PvpOppTeamJson = team;
        BattleRules.Friendly = _challengeFriendly;
        // Setting the snapshot here makes RemoteSnapshotReady true, so BeginRemoteWait skips the
        // invite.
        _remoteSnapshot = team;
        RemoteSnapshotSeq = f.seq;
        IsHostMode = true;
        GameManager gm = GameManager.GetInstance();
        if (gm != null)
        {
            gm.OnBattleForEnemyGroup(null);
        }
    }

    /// <summary>参战端收到主机的 setup：记下入场数据，经 GameManager 开战斗场景（镜像入场）。</summary>
    private static void OnSetup(TeamFrame f)
    {
        // A host ignores setup frames; only a waiting participant enters.
        if (IsHostMode)
        {
            return;
        }
        RemoteSetupJson = f.text;
        // The host's enemy id list, separated by "|", from which the participant rebuilds the
        // enemy group.
        TeamBattleRemote.EnemiesList = f.text2 ?? "";
        // Clears leftover events and uploads before the mirrored battle begins.
        TeamBattleRemote.BeginEntry();
        RemoteSyncMode = true;
        _setupArrivedAt = Time.unscaledTime;
        BattleParam.isBoss = f.on;
        GameManager gm = GameManager.GetInstance();
        if (gm != null)
        {
            // An empty group id passes null instead of building a group.
            gm.OnBattleForEnemyGroup(string.IsNullOrEmpty(f.id) ? null : RuntimeEnemyGroup.Build(f.id));
        }
    }

    /// <summary>参战端不再等入场（主机不让进、队友离开或掉线）：回到地图并说明原因。</summary>
    private static void EndInviteWait(string reason)
    {
        // Acts only while this end is a participant that has not yet received setup; otherwise it
        // returns at once.
        if (IsHostMode || RemoteSyncMode)
        {
            return;
        }
        IsHostMode = true;
        TeamBattleRemote.IsEntryCancelled = true;
        _inviteAt = -1f;
        if (BattleRules.PvpMode)
        {
            BattleRules.ClearFriendly();
        }
        Debug.Log("[TeamBattle] 不再等待入场：" + reason);
        GameManager gm = GameManager.GetInstance();
        // The map stays paused until the dialog's second callback closes the panel and clears
        // isPause.
        AsidePanel.GetInstance().Open(reason, () => { }, () =>
        {
            AsidePanel.GetInstance().Close();
            if (gm != null)
            {
                gm.isPause = false;
            }
        });
    }

    private static string PackMyTeam()
    {
        // The save is serialized, then packed. The receiver reverses this with
        // TeamSnapshotZip.Unpack.
        return TeamSnapshotZip.Pack(CloudSaveManager.SerializeTeamSnapshot(SaveManager.GetSavePlayer()));
    }

    //---------------- 单位归属 ----------------
    /// <summary>开战时记下本机建出的我方单位。</summary>
    public static void RegisterLocalUnits()
    {
        // The set is cleared first, so a missing BattleManager leaves no units registered.
        _localUnits.Clear();
        BattleManager bm = BattleManager.GetInstance();
        if (bm == null || bm.battlers == null)
        {
            return;
        }
        foreach (Battler b in bm.battlers)
        {
            // Units with remoteSpOwner set were built from the other side's save, so they are
            // excluded here.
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
        // Used only for log text, for example "敌方/<key>/<name>".
        string owner = IsRemoteControlled(b) ? "队友" + RemoteAccountId : (b.battlerTeam == BattlerTeam.Enemy ? "敌方" : "本机");
        return owner + "/" + BattleUnitId.KeyOf(b) + "/" + b.battlerName;
    }

    /// <summary>单位在两端通用的标识：角色按所属账号 + 角色 id，敌人按怪 id + 本场序号。</summary>
    internal static string UnitRef(Battler b)
    {
        // Actors become "account:actorId". A mate's character counts as remote on the host and is
        // keyed with RemoteAccountId; on the mate's own end it is local and keyed with
        // NetSession.AccountId. Both ends therefore produce the same string, for example "1001:7".
        // Enemies fall back to BattleUnitId.KeyOf.
        if (b == null)
        {
            return "";
        }
        if (b.actorStat == null)
        {
            return BattleUnitId.KeyOf(b);
        }
        return (IsRemoteControlled(b) ? RemoteAccountId : NetSession.AccountId) + ":" + b.actorStat.id;
    }

    internal static Battler FindUnit(string unitRef)
    {
        BattleManager bm = BattleManager.GetInstance();
        if (bm == null || string.IsNullOrEmpty(unitRef))
        {
            return null;
        }
        // Returns the first match, or null if no battler resolves to the reference.
        return bm.battlers.Find(b => b != null && UnitRef(b) == unitRef);
    }

    /// <summary>
    /// A null list gives an empty list, and a null battler gives an empty string entry.
    /// </summary>
    internal static List<string> UnitRefs(List<Battler> list)
    {
        List<string> refs = new List<string>();
        if (list != null)
        {
            foreach (Battler b in list)
            {
                refs.Add(UnitRef(b));
            }
        }
        return refs;
    }

    /// <summary>
    /// This end's account is added when it is nonzero. The mate is added only while this end
    /// mirrors the host's battle.
    /// </summary>
    public static List<long> MemberIdsForServerDrop()
    {
        List<long> ids = new List<long>();
        if (HunterNet.NetSession.AccountId != 0)
        {
            ids.Add(HunterNet.NetSession.AccountId);
        }
        // 队友只在参战端镜像主机的这一场时同场（主机开局时还不知道队友来不来，由参战端的开局并入主机的那一局）
        if (HasRemoteMate && RemoteSyncMode && !ids.Contains(RemoteAccountId))
        {
            ids.Add(RemoteAccountId);
        }
        return ids;
    }

    //---------------- 入场 ----------------
    /// <summary>主机入场门开始等队友：邀请他入场（约战时对手的快照已经到了，不再邀请）。</summary>
    public static void BeginRemoteWait()
    {
        // This starts the clock that lets a reject count (see HandlePush).
        _remoteWaitFrom = Time.unscaledTime;
        if (!RemoteSnapshotReady)
        {
            Send(new TeamFrame { type = "invite" });
        }
    }

    public static string ConsumeRemoteSnapshot()
    {
        // Read-once: a second call returns null until another snapshot arrives.
        string snapshot = _remoteSnapshot;
        _remoteSnapshot = null;
        return snapshot;
    }

    /// <summary>读一次即清：本次遇敌被房间拒绝（队友正在开战）。</summary>
    public static bool ConsumeEncounterRejected()
    {
        // Read-once, like ConsumeRemoteSnapshot.
        bool rejected = _encounterRejected;
        _encounterRejected = false;
        return rejected;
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
        // An empty or null tip shows nothing.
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

    /// <summary>
    /// The host answers with a "state" frame through HandlePush's askState case.
    /// </summary>
    public static void AskStateSync()
    {
        if (!HasRemoteMate)
        {
            return;
        }
        Debug.Log("[TeamBattle] 向主机请求整场状态同步 room=" + CurrentRoomId);
        Send(new TeamFrame { type = "askState" });
    }

    /// <summary>
    /// 战斗收尾：本场的入场数据全部作废，下一场不会误用（RemoteSyncMode 残留即此类问题）。
    /// </summary>
    public static void ReportBattleEnding()
    {
        // Every entry field goes back to the same defaults used before the first battle, so the
        // next encounter starts as host with no pending snapshot or timers.
        RemoteSyncMode = false;
        IsHostMode = true;
        RemoteSetupJson = null;
        _remoteSnapshot = null;
        RemoteHelloArrived = false;
        RemoteHelloSeq = 0;
        _remoteWaitFrom = -1f;
        _setupArrivedAt = -1f;
        _inviteAt = -1f;
        _localUnits.Clear();
        _deferredAct = null;
        _deferredBc = null;
        // Also empties TeamBattleRemote's queue and uploads.
        TeamBattleRemote.BeginEntry();
        // 约战的规则只管这一场
        if (BattleRules.PvpMode)
        {
            BattleRules.ClearFriendly();
        }
    }

    //---------------- 广播：主机的事件流（没有队友时不发，参战端不发） ----------------
    private static bool Posting
    {
        // The host broadcasts only when it has a mate. A participant never posts, even if its own
        // broadcast calls run.
        get { return IsHostMode && HasRemoteMate; }
    }

    private static void Post(TeamFrame f)
    {
        if (!Posting)
        {
            return;
        }
        // A deferred act goes out before the frame that follows it, keeping the order in which the
        // calls were made.
        FlushDeferredAct();
        Send(f);
    }

    private static void FlushDeferredAct()
    {
        if (_deferredAct == null)
        {
            return;
        }
        TeamFrame f = _deferredAct;
        // Targets are read from the command at flush time, after the battle code has filled them
        // in, and the frame object is changed in place before sending.
        f.targets = UnitRefs(_deferredBc.targets);
        _deferredAct = null;
        _deferredBc = null;
        Send(f);
    }

    /// <summary>主机各单位的现状（主机的数字为准）。</summary>
    private static TeamFrame StateFrame(string type, int turn)
    {
        // For turnStart, state and end frames, seq holds the turn number.
        TeamFrame f = new TeamFrame { type = type, seq = turn };
        BattleManager bm = BattleManager.GetInstance();
        if (bm == null)
        {
            return f;
        }
        foreach (Battler b in bm.battlers)
        {
            if (b == null)
            {
                continue;
            }
            // sp is -1 when the unit has no tank, and ApplyState then leaves SP alone.
            TeamUnitState u = new TeamUnitState { unit = UnitRef(b), hp = b.GetHp(), sp = b.tankStat != null ? b.tankStat.sp : -1, shield = b.shield };
            foreach (KeyValuePair<string, BuffInstance> p in b.battleBuffDic)
            {
                // Each buff is copied field by field into a new instance for the frame.
                u.buffs.Add(new BuffInstance { id = p.Key, turnLeft = p.Value.turnLeft, intensity = p.Value.intensity, animId = p.Value.animId, remark = p.Value.remark });
            }
            f.units.Add(u);
        }
        return f;
    }

    private static TeamFrame ActFrame(Battler who, string kind, string actId, List<Battler> targets, int times, int holeIndex, string actionName, ItemInstance item)
    {
        // The item is sent by instanceId so that the receiver can tell apart several items with
        // the same id.
        return new TeamFrame { type = "act", unit = UnitRef(who), kind = kind, id = actId, targets = UnitRefs(targets), times = times, hole = holeIndex, text = actionName, text2 = item != null ? item.instanceId : null };
    }

    public static void BroadcastTurnStart(int turn)
    {
        if (Posting)
        {
            Post(StateFrame("turnStart", turn));
        }
    }

    public static void BroadcastAct(Battler who, string kind, string actId = "", List<Battler> targets = null, int times = 1, int holeIndex = 0, string actionName = null, ItemInstance item = null)
    {
        Post(ActFrame(who, kind, actId, targets, times, holeIndex, actionName, item));
    }

    public static void BeginDeferredPlayerAct(Battler who, string kind, string actId, int times, int holeIndex, string actionName, BattleCommand bc)
    {
        if (!Posting)
        {
            return;
        }
        FlushDeferredAct();
        // With null targets the frame starts with an empty list, which FlushDeferredAct replaces.
        _deferredAct = ActFrame(who, kind, actId, null, times, holeIndex, actionName, bc.itemInstance);
        _deferredBc = bc;
    }

    public static void NoteActionTargetsResolved(BattleCommand bc)
    {
        // The command is matched by reference, so only the command that was deferred triggers the
        // flush.
        if (bc != null && bc == _deferredBc)
        {
            FlushDeferredAct();
        }
    }

    public static void BroadcastBuff(Battler who, string buffId, bool remove, int turnLeft, int intensity, string animId, string remark)
    {
        // on means the buff was removed. num and num2 carry turns left and intensity.
        Post(new TeamFrame { type = "buff", unit = UnitRef(who), id = buffId, on = remove, num = turnLeft, num2 = intensity, text = animId, text2 = remark });
    }

    public static void BroadcastCost(Battler who, string kind, string itemId, int left, int holeIndex)
    {
        Post(new TeamFrame { type = "cost", unit = UnitRef(who), kind = kind, id = itemId, num = left, hole = holeIndex });
    }

    public static void BroadcastHeal(Battler who, int hp, int add)
    {
        Post(new TeamFrame { type = "heal", unit = UnitRef(who), num = hp, num2 = add });
    }

    public static void BroadcastShieldBroken(Battler who)
    {
        Post(new TeamFrame { type = "shieldBroken", unit = UnitRef(who) });
    }

    public static void BroadcastUpdown(Battler who)
    {
        // on is true when the unit is in its tank after the change.
        Post(new TeamFrame { type = "updown", unit = UnitRef(who), on = who.tankStat != null });
    }

    public static void BroadcastCmdWindow(string state, string note)
    {
        Post(new TeamFrame { type = "cmdWindow", kind = state, text2 = note });
    }

    /// <summary>入场门注入队友后：把主机整队与敌人表发给参战端（SetupPayload）。</summary>
    public static void BroadcastSetup(string enemyGroup, bool isBoss, string enemyIds, string enemyNames)
    {
        if (!Posting)
        {
            return;
        }
        // The host's own team is packed the same way as a snapshot, so the participant can rebuild
        // the host's units.
        SetupPayload payload = new SetupPayload { accountId = NetSession.AccountId, team = PackMyTeam() };
        // id carries the enemy group, on the boss flag, text the setup JSON and text2 the enemy
        // ids.
        Post(new TeamFrame { type = "setup", id = enemyGroup, on = isBoss, text = JsonUtility.ToJson(payload), text2 = enemyIds });
    }

    public static void BroadcastNoJoin(string reason)
    {
        Post(new TeamFrame { type = "noJoin", text = reason });
    }

    /// <summary>战斗结束：胜负、战果与各单位最后的现状。</summary>
    public static void BroadcastEnd(bool isWin, bool isAlive)
    {
        if (!Posting)
        {
            return;
        }
        BattleManager bm = BattleManager.GetInstance();
        // The final unit state comes first, so the participant applies it before settling.
        TeamFrame f = StateFrame("end", bm != null ? bm.turnNum : 0);
        f.on = isWin;
        f.on2 = isAlive;
        // exp and gold go in num and num2; on is the win and on2 the alive flag.
        f.num = BattleResult.exp;
        f.num2 = BattleResult.gold;
        Post(f);
    }
}
