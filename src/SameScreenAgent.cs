/*
 * Keeps the local player and team visible to other online players on the same map, and draws those
 * players here as avatars. Each frame Update runs TickReport (every 0.1 s: online state, scene
 * root, battle flag, vehicle and map changes, sent as enter or state requests), then
 * TickMoveReport (cell moves, only after an enter for the current map), then TickAvatars (queued
 * pushes played, avatars stepped). Pushes enter through HandleScenePush and create, move, restyle,
 * mark or remove RemoteAvatar entries keyed by account id and unit id. Emptying _reportedLoc makes
 * the next tick resend an enter with a fresh position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using HunterNet;

/// <summary>
/// 同屏：主人格进图/移动/状态上报；伙伴 unitId / 战车 state 随状态上报；推送带回对方出战队。
/// 同屏约定：推送可带 ts/seq → 远端按发送方时间轴播放 + 0.22s 缓冲；无 ts 时按缓冲节奏播放。
/// 战车图从 TankConfig 读，不用任何本地占位图。
/// </summary>
public class SameScreenAgent : MonoBehaviour
{
    /// <summary>
    /// Holds the single live instance. Awake destroys any later copy, and every static entry point
    /// returns early while this is null, so calls made before the agent exists are dropped.
    /// </summary>
    public static SameScreenAgent Instance { get; private set; }

    /// <summary>
    /// Map id last sent in an enter request. While it is empty, TickMoveReport sends nothing, and
    /// the next TickReport with a non-empty scene id takes the enter branch.
    /// </summary>
    string _reportedLoc = "";
    /// <summary>
    /// Sentinel cell with x at float.MinValue. No snapped cell equals it, and its distance to any
    /// real cell is far beyond TeleportJumpCells, so once it is stored the next TickMoveReport
    /// sends an enter instead of a plain move.
    /// </summary>
    private static readonly Vector3 ReportedCellVoid = new Vector3(float.MinValue, 0f, 0f);
    /// <summary>
    /// Last snapped cell sent in an enter or move request; TickMoveReport compares the current cell
    /// against it.
    /// </summary>
    Vector3 _lastReportedCell = ReportedCellVoid;
    /// <summary>
    /// Unscaled time at which TickReport may next run, so it runs at most once per TickInterval.
    /// </summary>
    float _nextTick;
    /// <summary>
    /// Battle flag last reported. Besides triggering a state report when it flips, it blocks
    /// TickMoveReport and gives new avatars their initial BattleHidden value.
    /// </summary>
    bool _lastBattle;
    /// <summary>
    /// Resolved vehicle look last reported, empty when on foot. The poll in TickReport and
    /// NotifyVehicleChange share it so that a change is reported once, and it is copied into enter
    /// requests for the main unit.
    /// </summary>
    string _lastVehicleId = "";
    /// <summary>必须跟随服务端在线态；战斗场景里 gameSceneRoot 仍常驻，不能单看 null。</summary>
    bool _online;
    /// <summary>
    /// Holder for avatar clones, named RemotePlayers and created lazily in CreateAvatar.
    /// </summary>
    Transform _container;
    /// <summary>
    /// Scene root seen on the previous tick. A different or destroyed root resets the enter state
    /// and the avatars.
    /// </summary>
    Transform _lastSceneRoot;
    const float TickInterval = 0.1f;
    const float MoveReportThreshold = 0.1f;
    const float MoveSmoothSpeed = 5f;
    const float AnimFrameInterval = 0.1f;
    /// <summary>本地相邻两次上报格跳变超过此格数才改走进图上报，否则当普通移动上报。</summary>
    const float TeleportJumpCells = 2.0f;
    int _moveSeq;
    /// <summary>
    /// While UDP moves succeed, a TCP SceneMoveReq is still sent whenever the previous one is older
    /// than this many seconds.
    /// </summary>
    const float TcpMoveKeepAliveSec = 3f;
    float _lastTcpMoveAt;

    // ---------- 对方可见 ----------
    readonly List<RemoteAvatar> _avatars = new List<RemoteAvatar>();
    readonly Dictionary<int, Vector3> _followerLastPos = new Dictionary<int, Vector3>();
    /// <summary>
    /// Maps each teamFollower index to the vehicle look last seen there. It is cleared on map entry
    /// and on reconnect; the first value after that is only recorded, so only later changes trigger
    /// a state report.
    /// </summary>
    readonly Dictionary<int, string> _followerVehicle = new Dictionary<int, string>();

    void Awake()
    {
        // A second agent destroys its whole GameObject, not just this component.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    void OnDestroy()
    {
        // Only the registered instance clears the static, so destroying a rejected duplicate
        // leaves the live one in place.
        if (Instance == this) Instance = null;
    }

    /// <summary>重连成功回调：连接参数重置，强制重发一次进图/状态，对方才会重新看见你。</summary>
    public static void OnReconnected()
    {
        // Without an instance there is no cached state to reset, and the UDP client is not
        // restarted either.
        if (Instance == null) return;
        // Emptying the map id makes the next TickReport send an enter for the current map.
        // Resetting _lastBattle lets an ongoing battle be reported again as a state change.
        Instance._reportedLoc = "";
        Instance._lastReportedCell = ReportedCellVoid;
        Instance._moveSeq = 0;
        Instance._lastBattle = false;
        // Clearing the follower vehicle cache makes the next check only reseed it, so no burst of
        // state reports follows the reconnect.
        Instance._followerVehicle.Clear();
        Instance._followerLastPos.Clear();
        Instance.Log("重连成功：将在下一 tick 重新上报进图/在屏状态");
        // Restarts the realtime UDP channel with the session's zone host, port and resume token;
        // ReportMove tries this channel first through TrySendMove.
        RealtimeUdpClient.Start(NetSession.ZoneHost, NetSession.UdpPort, NetSession.ResumeToken);
    }

    /// <summary>瞬移/重定位：把本地上报状态置空 → 下一 tick 走「进图」分支，服务端按地图重传位置（硬覆盖）。
    /// 供 PlayerContorlNew.StartMove 的瞬移短路路径调用，解决同屏队友看不见本地瞬移去向。</summary>
    public static void ResetReportedCell()
    {
        if (Instance == null) return;
        // The next TickReport sees the empty map id, destroys the current avatars, sends an enter
        // with the current snapped cell and rebuilds the avatars from the reply. The move sequence
        // restarts at 1.
        Instance._reportedLoc = "";
        Instance._lastReportedCell = ReportedCellVoid;
        Instance._moveSeq = 0;
        Instance.Log("瞬移/重定位：已作废上报状态，下一帧走进图上报（位置覆盖）");
    }

    void Log(string msg) { Debug.Log("[SameScreen] " + msg); }

    void Update()
    {
        // The order matters. An enter sent by TickReport stores _reportedLoc and _lastReportedCell
        // first, so TickMoveReport in the same frame finds the cell unchanged and sends no
        // duplicate move.
        TickReport();
        TickMoveReport();
        TickAvatars();
    }

    void TickReport()
    {
        // Uses unscaled time, so reporting continues while timeScale is zero.
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + TickInterval;

        GameManager gm = GameManager.GetInstance();
        // Online means online save mode, a server id above zero and a spawned local player; any
        // missing piece counts as offline.
        bool ready = SaveManager.OnlineMode && NetSession.ServerId > 0 && gm != null && gm.player != null;
        if (!ready)
        {
            // Going offline destroys the remote avatars once; later offline ticks skip this.
            if (_online)
            {
                _online = false;
                ClearRemote();
            }
            // Forgetting the root makes the first online tick treat the scene root as changed,
            // which resets _reportedLoc and forces an enter.
            _lastSceneRoot = null;
            return;
        }

        _online = true;
        /* gameSceneRoot 被销毁（跨区漂移）也要重置，否则不再进图上报。 */
        if (gm.gameSceneRoot == null || gm.gameSceneRoot.transform != _lastSceneRoot)
        {
            // Emptying _reportedLoc here leads to an enter later in this same tick, when not in
            // battle and the scene id is set.
            _lastSceneRoot = gm.gameSceneRoot != null ? gm.gameSceneRoot.transform : null;
            _reportedLoc = "";
            ClearRemote();
        }

        bool inBattle = IsBattleScene();

        /* 战斗/主城：只上报状态，不重刷场景同屏列表 */
        if (inBattle != _lastBattle)
        {
            // When the battle state flips, state 1 (in battle) or 0 is reported with the current
            // vehicle, and avatars are hidden or shown. Leaving battle does not resend an enter
            // unless the map id has changed.
            _lastBattle = inBattle;
            ReportState(inBattle ? 1 : 0, _lastVehicleId, "main1");
            ApplyBattleVisibility(inBattle);
        }

        // In battle no vehicle, map or follower reporting happens; TickMoveReport checks
        // _lastBattle as well.
        if (inBattle) return;

        /* 战车状态 */
        string vId = ResolveVehicleLook(GetLocalVehicleId(gm));
        // Example: a tankId of "taxi_04" whose GetDipanIdByTankId lookup yields nothing resolves
        // to "taxi_01". If that equals the last look, nothing is sent.
        if (vId != _lastVehicleId)
        {
            _lastVehicleId = vId;
            ReportState(0, vId, "main1");
        }

        /* 进图上报 */
        string loc = gm.activeGameSceneId;
        // With no active map id there is nothing to enter, and follower vehicles are not checked.
        if (string.IsNullOrEmpty(loc)) return;

        if (loc != _reportedLoc)
        {
            _reportedLoc = loc;
            // The snapped cell becomes the reference for move reports, so TickMoveReport sends
            // nothing until the player leaves it.
            Vector3 stepNow = PlayerStepCellSnapped(gm);
            _lastReportedCell = stepNow;
            /* 队伍成员重建：清车辆缓存 + 伙伴坐标缓存 */
            _followerVehicle.Clear();
            _followerLastPos.Clear();
            /* 切图时本端丢弃旧化身，等进图回包与推送重新建立。 */
            ClearRemote();
            // The enter carries the current follower list, vehicle and skin, so no separate state
            // report is needed. Returning here skips the follower check for this tick.
            ReportEnter(loc, stepNow, GetLocalDir(gm), "main1");
            return;
        }
        // Runs only on ticks that sent no enter and are not in battle.
        CheckFollowerVehicleChanges(gm);
    }

    /// <summary>格子级权威坐标：优先取控制器的 targetPosition，没有控制器时取当前位置。</summary>
    static Vector3 PlayerStepCell(GameManager gm)
    {
        // Returns Vector3.zero without a player. The controller's targetPosition is the cell being
        // walked to, so reports can lead the drawn sprite by up to one step.
        if (gm == null || gm.player == null) return Vector3.zero;
        PlayerContorlNew ctrl = gm.player.GetComponent<PlayerContorlNew>();
        if (ctrl != null) return ctrl.targetPosition;
        return gm.player.transform.position;
    }

    /// <summary>
    /// Only x and y are snapped, through PlayerContorlNew.SnapCellCenter; z is kept. The equality
    /// test against _lastReportedCell relies on this snapping, so motion within a cell sends
    /// nothing.
    /// </summary>
    static Vector3 PlayerStepCellSnapped(GameManager gm)
    {
        Vector3 cell = PlayerStepCell(gm);
        cell.x = PlayerContorlNew.SnapCellCenter(cell.x);
        cell.y = PlayerContorlNew.SnapCellCenter(cell.y);
        return cell;
    }

    /* ---------- 主人格坐标上报 ---------- */
    void TickMoveReport()
    {
        // Repeats TickReport's online test because this method runs every frame without
        // throttling.
        if (!SaveManager.OnlineMode || NetSession.ServerId <= 0) return;
        GameManager gm = GameManager.GetInstance();
        if (gm == null || gm.player == null) return;
        if (_lastBattle) return;
        /* 未完成"进图"上报前不发 move。 */
        if (string.IsNullOrEmpty(_reportedLoc) || _reportedLoc != gm.activeGameSceneId) return;

        // Example with (3.5,4.5) last reported: (3.5,5.5) is 1 cell away and goes out as a move;
        // (3.5,7.5) is 3 away and is sent as an enter; diagonal (5.5,5.5) is about 2.24 away and
        // also becomes an enter.
        Vector3 cell = PlayerStepCellSnapped(gm);
        if (cell == _lastReportedCell) return;
        /* 跳变格数超过阈值（>2 格）才强制走进图上报，否则走普通 ReportMove。 */
        if (Vector3.Distance(cell, _lastReportedCell) > TeleportJumpCells)
        {
            Vector3 prev = _lastReportedCell;
            _lastReportedCell = cell;
            Log("位置跳变 >" + TeleportJumpCells + " 格（" + prev.x + "," + prev.y + " → " + cell.x + "," + cell.y + "）：改走进图上报（位置覆盖）");
            ReportEnter(_reportedLoc, cell, GetLocalDir(gm), "main1");
            return;
        }

        _lastReportedCell = cell;
        ReportMove(_reportedLoc, cell, GetLocalDir(gm), "main1");
    }

    void TickAvatars()
    {
        // Iterates backwards so RemoveAt keeps the unvisited indices valid, and drops avatars
        // whose root was destroyed. DrainMove runs before Tick, so a newly dequeued target starts
        // moving in the same frame.
        for (int i = _avatars.Count - 1; i >= 0; i--)
        {
            RemoteAvatar av = _avatars[i];
            if (av == null || av.Root == null) { _avatars.RemoveAt(i); continue; }
            av.DrainMove();
            av.Tick(Time.deltaTime);
        }
    }

    void ReportEnter(string loc, Vector3 pos, string dir, string unitId)
    {
        NetManager net = NetManager.Instance;
        // When disconnected nothing is sent or queued; the caller has already stored the map and
        // cell.
        if (net == null || !net.Connected) return;

        NetManager.Instance.Client.SendRealtime(NetMsgId.EnterSceneReq, new EnterSceneReq
        {
            locId = loc,
            x = pos.x,
            y = pos.y,
            dir = dir,
            state = 0,
            vehicleId = (unitId == "main1") ? _lastVehicleId : "",
            unitId = unitId,
            followers = CollectFollowers(GameManager.GetInstance()),
            skinId = ActorSkinResolver.CurrentSkinId(unitId),
        },
            delegate(NetMsg resp)
            {
                // Any non-zero code leaves the avatars untouched; only code 1309 is logged, as a
                // warning with the server's message.
                if (resp.code != 0)
                {
                    if (resp.code == 1309) Debug.LogWarning("[SameScreen] " + resp.msg);
                    return;
                }
                // 回包到达前已切图：旧图的玩家不再建到新图里
                if (loc != _reportedLoc) return;
                // Each listed player goes through UpsertAvatar, which snaps existing avatars to
                // the listed cell and creates missing ones.
                EnterSceneResult result = JsonUtility.FromJson<EnterSceneResult>(resp.data);
                if (result == null || result.players == null) return;
                foreach (ScenePlayerInfo p in result.players) UpsertAvatar(p);
            });
    }

    void ReportMove(string loc, Vector3 pos, string dir, string unitId)
    {
        NetManager net = NetManager.Instance;
        if (net == null || !net.Connected) return;
        // The sequence grows on every call, including UDP-only sends, so the seq field of TCP
        // requests can jump by several between sends.
        _moveSeq++;
        // Example: TrySendMove returns true and the last TCP move was 2 s ago, so the method
        // returns. At 3.1 s, or whenever TrySendMove returns false, the TCP SceneMoveReq also goes
        // out and restamps _lastTcpMoveAt.
        if (RealtimeUdpClient.TrySendMove(_moveSeq, Time.unscaledTime, pos.x, pos.y, unitId, dir)
            && Time.unscaledTime - _lastTcpMoveAt <= TcpMoveKeepAliveSec) return;
        _lastTcpMoveAt = Time.unscaledTime;
        NetManager.Instance.Client.SendRealtime(NetMsgId.SceneMoveReq, new SceneMoveReq
        {
            x = pos.x,
            y = pos.y,
            dir = dir,
            unitId = unitId,
            skinId = ActorSkinResolver.CurrentSkinId(unitId),
            seq = _moveSeq,
            ts = Time.unscaledTime,
        }, delegate(NetMsg resp)
        {
            // A null response counts as a rejection and is logged with code -1.
            if (resp != null && resp.code == 0) return;
            // Writing the sentinel makes the next TickMoveReport exceed the jump threshold and
            // send an enter carrying the real cell.
            if (Instance != null) Instance._lastReportedCell = ReportedCellVoid; /* 作废上报状态，下一帧重发真实位置 */
            Debug.LogWarning("[SameScreen] 移动上报被拒 code="
                + (resp == null ? -1 : resp.code) + " msg=" + (resp == null ? "无响应" : resp.msg)
                + " → 已作废上报格子，下一帧重发真实位置");
        });
    }

    void ReportState(int state, string vehicleId, string unitId="main1")
    {
        NetManager net = NetManager.Instance;
        if (net == null || !net.Connected) return;
        // Sent without a response handler. Followers and skin are collected at send time, so every
        // state report carries the whole current team.
        NetManager.Instance.Client.SendRealtime(NetMsgId.SceneStateReq, new SceneStateReq
        {
            state = state,
            vehicleId = vehicleId ?? "",
            unitId = unitId,
            followers = CollectFollowers(GameManager.GetInstance()),
            skinId = ActorSkinResolver.CurrentSkinId(unitId),
        }, null);
    }

    static string GetLocalVehicleId(GameManager gm)
    {
        try
        {
            if (gm == null || gm.player == null) return "";
            PlayerContorlNew ctrl = gm.player.GetComponent<PlayerContorlNew>();
            if (ctrl == null || ctrl.actorStat == null) return "";
            // A null tankId maps to empty, and any exception while reading also yields empty,
            // meaning on foot.
            return ctrl.actorStat.tankId ?? "";
        }
        catch { return ""; }
    }

    /// <summary>配置/上报里常见 tankConfigId（如 taxi_04），配置表实际是 taxi_01；用「档位底盘 id」查表。</summary>
    static string ResolveVehicleLook(string tankId)
    {
        // Resolution order: empty stays empty; a non-empty GetDipanIdByTankId result wins;
        // otherwise any "taxi_" id becomes "taxi_01"; otherwise the id is returned unchanged. An
        // exception from the lookup falls through to the later rules.
        if (string.IsNullOrEmpty(tankId)) return "";
        try
        {
            string dipanId = StringUtil.GetDipanIdByTankId(tankId);
            if (!string.IsNullOrEmpty(dipanId)) return dipanId;
        }
        catch { }
        if (tankId.StartsWith("taxi_")) return "taxi_01";
        return tankId;
    }

    /// <summary>本地换车（StatConvertUtil / 维修工）时调用，立即上报新车型。与 TickReport 的轮询互补，避免漏拍。</summary>
    public static void NotifyVehicleChange(string tankId, string tankIdOld)
    {
        if (Instance == null) return;
        /* tankId == "no"：驾驶员直接下车（TankUtil.GetOffTank），没有新车，上报空让远端去掉车 */
        string look = (tankId == "no") ? "" : ResolveVehicleLook(tankId);
        // Also updates the value TickReport polls, so the next poll does not report the same
        // change again.
        if (look == Instance._lastVehicleId) return;
        Instance._lastVehicleId = look;
        Debug.Log("[SameScreen] 驾驶员车辆状态上报 vehicleId=[" + look + "] 旧车=" + tankIdOld);
        // The state value comes from the loaded scenes, not from _lastBattle.
        Instance.ReportState(IsBattleScene() ? 1 : 0, look, "main1");
    }

    /// <summary>本地换皮肤刚落盘时调用：上报状态带上新 skinId + 伙伴组（对方化身据此立刻换行走图）。</summary>
    public static void NotifySkinChange()
    {
        if (Instance == null) return;            /* 还没进过场景：下次上报自然带新皮肤 */
        // Without online mode or a server id there is no one to tell.
        if (!SaveManager.OnlineMode || NetSession.ServerId <= 0) return; /* 离线换皮即生效 */
        Instance.ReportState(IsBattleScene() ? 1 : 0, Instance._lastVehicleId, "main1");
        Instance.Log("皮肤变化：立刻重报状态（带皮肤 id + 跟随组）");
    }

    /// <summary>TickReport 每 0.1s 调用：比较本地各跟随者 tankId → 变化即报 SceneStateReq（附带伙伴组）。</summary>
    void CheckFollowerVehicleChanges(GameManager gm)
    {
        // Without a team list there is nothing to compare.
        if (gm == null || gm.teamFollower == null) return;
        for (int i = 0; i < gm.teamFollower.Count; i++)
        {
            GameObject f = gm.teamFollower[i];
            if (f == null) continue;
            // The comparison is keyed by list index, not unit id. If the team is reordered, each
            // slot is compared with the vehicle of its previous occupant.
            string unitId = FollowerUnitId(f, i);
            string vehicle = ResolveVehicleLook(FollowerVehicleId(gm, i, f));
            string cached;
            if (!_followerVehicle.TryGetValue(i, out cached))
                _followerVehicle[i] = vehicle;
            else if (vehicle != cached)
            {
                // Each changed slot sends its own main-unit state report, and the follower list
                // inside it is rebuilt from the whole team.
                _followerVehicle[i] = vehicle;
                Debug.Log("[SameScreen] 伙伴车辆变化 unitId=" + unitId + " vehicle=" + vehicle);
                ReportState(IsBattleScene() ? 1 : 0, _lastVehicleId, "main1");
            }
        }
    }

    FollowerWrap[] CollectFollowers(GameManager gm)
    {
        // Returns null rather than an empty array when there is no team or every slot is null.
        if (gm == null || gm.teamFollower == null || gm.teamFollower.Count == 0) return null;
        List<FollowerWrap> list = new List<FollowerWrap>();
        for (int i = 0; i < gm.teamFollower.Count; i++)
        {
            GameObject f = gm.teamFollower[i];
            if (f == null) continue;
            // Null slots are skipped but keep their index, so fallback ids stay tied to list
            // position; slot 2 without an actorId becomes "main4".
            list.Add(new FollowerWrap
            {
                unitId = FollowerUnitId(f, i),
                vehicleId = ResolveVehicleLook(FollowerVehicleId(gm, i, f)),
                skinId = ActorSkinResolver.CurrentSkinId(FollowerUnitId(f, i)),
            });
        }
        return list.Count > 0 ? list.ToArray() : null;
    }

    static string FollowerUnitId(int index) { return "main" + (index + 2); }

    /// <summary>跟随者稳定身份是 TeamFollowerControl.actorId；GameObject 名只是 Unity 实例名。</summary>
    static string FollowerUnitId(GameObject follower, int index)
    {
        // The fallback id for index 0 is "main2", which follows the main unit "main1".
        try
        {
            TeamFollowerControl tfc = follower.GetComponent<TeamFollowerControl>();
            if (tfc != null && !string.IsNullOrEmpty(tfc.actorId)) return tfc.actorId;
        }
        catch { }
        return "main" + (index + 2);
    }
    static string FollowerDir(GameObject follower)
    {
        try
        {
            TeamFollowerControl tfc = follower.GetComponent<TeamFollowerControl>();
            if (tfc != null && !string.IsNullOrEmpty(tfc.directionRecord)) return tfc.directionRecord;
        }
        catch { }
        return "Down";
    }
    /// <summary>
    /// gm and index are not read. Only the component's tankId counts, and a missing component
    /// yields empty.
    /// </summary>
    static string FollowerVehicleId(GameManager gm, int index, GameObject follower)
    {
        try
        {
            TeamFollowerControl tfc = follower.GetComponent<TeamFollowerControl>();
            if (tfc != null) return tfc.tankId ?? "";
        }
        catch { }
        return "";
    }

    static string GetLocalDir(GameManager gm)
    {
        try
        {
            // A null gm or player throws and is caught, giving the same "Down" default as a blank
            // direction.
            PlayerContorlNew ctrl = gm.player.GetComponent<PlayerContorlNew>();
            if (ctrl != null && !string.IsNullOrEmpty(ctrl.directionRecord)) return ctrl.directionRecord;
        }
        catch { }
        return "Down";
    }

    /// <summary>kind: 0=人物行走图 1=战车图（TankConfig）。失败返回 false（调用方退回旧图）。</summary>
    internal static bool TrySheetsFromConfig(int kind, string key, out Sprite[] up, out Sprite[] down, out Sprite[] left, out Sprite[] right)
    {
        // Overload without a skin; it forwards with a null skin id.
        return TrySheetsFromConfig(kind, key, null, out up, out down, out left, out right);
    }

    /// <summary>带皮肤：换皮在 ActorSkinResolver，无皮肤走配置原图。</summary>
    internal static bool TrySheetsFromConfig(int kind, string key, string skinId, out Sprite[] up, out Sprite[] down, out Sprite[] left, out Sprite[] right)
    {
        // All four outputs start null, so callers see defined values even on failure.
        up = down = left = right = null;
        try
        {
            if (key == null) return false;
            // Any kind other than 0 is treated as a vehicle lookup.
            if (kind == 0)
            {
                ActorAppearance appearance = ActorSkinResolver.Of(key, skinId);
                if (appearance == null) return false;
                up = appearance.Up; down = appearance.Down; left = appearance.Left; right = appearance.Right;
            }
            else
            {
                TankConfig tankConfig;
                // Tries the key directly first, then the id from GetDipanIdByTankId. If neither
                // matches, it returns false.
                if (!DataUtil.tankConfigDic.TryGetValue(key, out tankConfig) || tankConfig == null)
                {
                    string dipanId = StringUtil.GetDipanIdByTankId(key);
                    if (dipanId == null || !DataUtil.tankConfigDic.TryGetValue(dipanId, out tankConfig) || tankConfig == null) return false;
                }
                up = tankConfig.spriteArrUp; down = tankConfig.spriteArrDown; left = tankConfig.spriteArrLeft; right = tankConfig.spriteArrRight;
            }
            // Success requires all four directions. On false the outputs keep whatever was
            // assigned before the check.
            return up != null && down != null && left != null && right != null;
        }
        catch { return false; }
    }

    /// <summary>兜底人物行走图：配置 main1 → 本地玩家精灵。</summary>
    static void LoadDefaultSheets(out Sprite[] up, out Sprite[] down, out Sprite[] left, out Sprite[] right)
    {
        // If the config for "main1" fails, the local player's sprites are used; with no local
        // player all four stay null.
        if (TrySheetsFromConfig(0, "main1", out up, out down, out left, out right)) return;
        GrabPlayerSheets(GameManager.GetInstance(), out up, out down, out left, out right);
    }

    /// <summary>把当前地图本地玩家的行走精灵要来（陌生 unit 兜底）。</summary>
    static void GrabPlayerSheets(GameManager gm, out Sprite[] up, out Sprite[] down, out Sprite[] left, out Sprite[] right)
    {
        up = down = left = right = null;
        if (gm == null || gm.player == null) return;
        PlayerContorlNew ctrl = gm.player.GetComponent<PlayerContorlNew>();
        if (ctrl == null) return;
        // Assigns the local controller's arrays, so the avatar shares them with the local player.
        up = ctrl.spriteArrUp;
        down = ctrl.spriteArrDown;
        left = ctrl.spriteArrLeft;
        right = ctrl.spriteArrRight;
    }

    /// <summary>推送入口：NetClient.HandlePush 调用。</summary>
    public static void HandleScenePush(NetMsg msg)
    {
        if (Instance == null) return;
        try
        {
            ScenePushMsg p = JsonUtility.FromJson<ScenePushMsg>(msg.data);
            if (p == null || p.player == null) return;
            // Pushes for your own account are ignored, even when they name another unit of it.
            if (p.player.accountId == NetSession.AccountId) return; // 都是自己（多开同账号等极端情况）

            // Action 1 creates or snaps, 2 queues a move, 3 updates look and state only, 4
            // removes, and 5 marks the player as left; other values are ignored.
            switch (p.action)
            {
                case 1: Instance.UpsertAvatar(p.player); break;
                case 2: Instance.MoveAvatar(p.player); break;
                case 3: Instance.SetAvatarState(p.player); break;
                case 4: Instance.RemoveAvatar(p.player.accountId, UnitOf(p.player)); break;
                case 5: Instance.MarkAvatarLeft(p.player); break;
            }
        }
        catch (Exception e)
        {
            // A parse or handler exception loses only this push.
            Debug.LogWarning("[SameScreen] 推送解析失败: " + e.Message);
        }
    }

    void UpsertAvatar(ScenePlayerInfo p)
    {
        RemoteAvatar a = FindAvatar(p.accountId, UnitOf(p));
        if (a == null)
        {
            // Creation fails while there is no scene root or player prefab. The push is then
            // dropped, and later moves for that key are ignored until another create push or enter
            // reply arrives.
            a = CreateAvatar(p.accountId, UnitOf(p));
            if (a == null) return;
            _avatars.Add(a);
        }
        // Applied without smoothing: the avatar jumps to the pushed cell, and its move queue and
        // timeline reset.
        a.Apply(p, false);
    }

    /// <summary>仅推送 action=2 走这里：缓冲快照 + 插值，避免一次方格 Snap 瞬移。</summary>
    void MoveAvatar(ScenePlayerInfo p)
    {
        RemoteAvatar a = FindAvatar(p.accountId, UnitOf(p));
        // Moves for unknown avatars are discarded; only actions 1 and 5 or an enter reply create
        // avatars.
        if (a == null) { return; }
        a.QueueMove(p);
    }

    void MarkAvatarLeft(ScenePlayerInfo p)
    {
        RemoteAvatar a = FindAvatar(p.accountId, UnitOf(p));
        if (a == null)
        {
            // An unknown avatar is created first so it can be shown as left. Apply clears Left,
            // which is why it is set afterwards.
            UpsertAvatar(p);
            a = FindAvatar(p.accountId, UnitOf(p));
        }
        if (a == null) return;
        a.Left = true;
        a.RefreshNamePlate();
    }

    void SetAvatarState(ScenePlayerInfo p)
    {
        RemoteAvatar a = FindAvatar(p.accountId, UnitOf(p));
        if (a == null) return;

        // Only vehicle, state, skin and followers change here; position and queued moves are
        // untouched.
        string vid = string.IsNullOrEmpty(p.vehicleId) ? "" : p.vehicleId;
        if (vid != a.VehicleId)
        {
            a.VehicleId = vid;
            Debug.Log("[SameScreen] 化身换形 unitId=" + UnitOf(p) + " vehicle=[" + vid + "]");
            a.ApplyVehicleSheets(vid);
        }
        a.State = p.state;
        string newSkin = p.skinId ?? "";
        if (newSkin != a.SkinId)
        {
            a.SkinId = newSkin;
            // A skin change made while in a vehicle only stores the id; the walking sheets pick it
            // up when the vehicle clears.
            if (string.IsNullOrEmpty(vid)) a.ApplyVehicleSheets(""); /* 回到人形：换皮后重灌人物行走图 */
        }
        a.SyncFollowers(p.followers);
        // A non-zero state without a vehicle hides the avatar, while a vehicle keeps it visible.
        a.SyncActive();
    }

    void RemoveAvatar(long accountId, string unitId)
    {
        RemoteAvatar a = FindAvatar(accountId, unitId);
        if (a == null) return;
        _avatars.Remove(a);
        // Followers are destroyed before the root; Unity defers the actual removal to the end of
        // the frame.
        a.DestroyAll();
    }

    void ApplyBattleVisibility(bool inBattle)
    {
        foreach (RemoteAvatar a in _avatars)
        {
            if (a == null || a.Root == null) continue;
            // Avatars created later get the same flag through the BattleHidden initialiser in
            // CreateAvatar.
            a.BattleHidden = inBattle;
            a.SyncActive();
        }
    }

    void ClearRemote()
    {
        foreach (RemoteAvatar a in _avatars)
        {
            if (a != null) a.DestroyAll();
        }
        _avatars.Clear();
    }

    RemoteAvatar FindAvatar(long accountId, string unitId)
    {
        // Linear scan by key. Keys follow the AvatarKey format; for example, account 42 with no
        // unit gives "42:main1".
        string k = AvatarKey(accountId, unitId);
        foreach (RemoteAvatar a in _avatars)
            if (a.Key == k) return a;
        return null;
    }

    static string AvatarKey(long accountId, string unitId)
    {
        return accountId + ":" + (unitId ?? "main1");
    }

    static string UnitOf(ScenePlayerInfo p)
    {
        // Null or empty unit ids count as the main unit, so keys and lookups agree.
        return string.IsNullOrEmpty(p.unitId) ? "main1" : p.unitId;
    }

    /// <summary>远端伙伴只要 Body，不带名牌：关掉 Prefab 里叫 HeadName / HeadNameText 的节点，都没有时再关 HeadNamePlate 所在子节点。</summary>
    static void HideNamePlate(GameObject clone)
    {
        if (clone == null) return;
        Transform hn = clone.transform.Find("HeadName");
        if (hn != null) hn.gameObject.SetActive(false);
        Transform ht = clone.transform.Find("HeadNameText");
        if (ht != null) ht.gameObject.SetActive(false);
        // The component search is only a fallback, and it never disables the clone's root object
        // itself.
        if (hn == null && ht == null)
        {
            HeadNamePlate hp = clone.GetComponentInChildren<HeadNamePlate>(true);
            if (hp != null && hp.gameObject != clone) hp.gameObject.SetActive(false);
        }
    }

    RemoteAvatar CreateAvatar(long accountId, string unitId)
    {
        GameManager gm = GameManager.GetInstance();
        if (gm == null || gm.gameSceneRoot == null) return null;
        GameObject prefab = PrefabUtil.GetPlayerObj();
        if (prefab == null) return null;

        if (_container == null)
        {
            // The holder is created once and reused across maps. It goes under gameSceneRoot's
            // parent when there is one, otherwise it stays at scene root level.
            Transform parent = gm.gameSceneRoot.transform.parent;
            GameObject containerObj = new GameObject("RemotePlayers");
            if (parent != null) containerObj.transform.SetParent(parent, false);
            _container = containerObj.transform;
        }

        GameObject clone = Instantiate(prefab, _container);
        clone.name = "Remote_" + accountId;

        PlayerContorlNew ctrl = clone.GetComponent<PlayerContorlNew>();
        // The clone is display only. The local control script, all 2D colliders and the rigidbody
        // are removed, so it neither reads input nor takes part in physics.
        if (ctrl != null) Destroy(ctrl);
        foreach (Collider2D col in clone.GetComponentsInChildren<Collider2D>(true))
            Destroy(col);
        Rigidbody2D rb = clone.GetComponent<Rigidbody2D>();
        if (rb != null) Destroy(rb);

        /* 非主人格的化身不显示名牌。 */
        if ((unitId ?? "main1") != "main1") HideNamePlate(clone);

        // The key must match the AvatarKey format because FindAvatar compares these strings.
        // SkinId is still empty here, so the first sheets load without a skin.
        RemoteAvatar a = new RemoteAvatar
        {
            Key = accountId + ":" + (unitId ?? "main1"),
            UnitId = unitId ?? "main1",
            AccountId = accountId,
            Root = clone,
            TargetPos = clone.transform.position,
            BattleHidden = _lastBattle,
        };
        /* 按 unitId 读配置行走图；读不到再借本地玩家精灵 */
        if (!TrySheetsFromConfig(0, a.UnitId, a.SkinId, out a.SpUp, out a.SpDown, out a.SpLeft, out a.SpRight))
            LoadDefaultSheets(out a.SpUp, out a.SpDown, out a.SpLeft, out a.SpRight);
        // An existing RemoteAnimDriver in the prefab is reused; otherwise one is added to the
        // root.
        RemoteAnimDriver drv = clone.GetComponentInChildren<RemoteAnimDriver>(true);
        if (drv == null) drv = clone.AddComponent<RemoteAnimDriver>();
        a.Driver = drv;
        return a;
    }

    static bool IsBattleScene()
    {
        // Checks every loaded scene, so a battle scene loaded additively on top of the map counts.
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene s = SceneManager.GetSceneAt(i);
            if (s.isLoaded && s.name == SceneID.Battle) return true;
        }
        return false;
    }

    /// <summary>推送里的其他玩家：Root 对标队长，Followers[0] 对标 main2（本地 teamFollower[0] / FaceTeamer 链）。</summary>
    class RemoteAvatar
    {
        /// <summary>
        /// Lookup key in "accountId:unitId" form, as built by AvatarKey.
        /// </summary>
        public string Key = "";
        public long AccountId;
        public string UnitId = "main1";
        public GameObject Root;
        /// <summary>
        /// Followers holds all live follower units. _order holds the same units in anchor-chain
        /// order from the last SyncFollowers, and formation and chain moves use that order.
        /// </summary>
        public readonly List<RemoteFollower> Followers = new List<RemoteFollower>();
        private readonly List<RemoteFollower> _order = new List<RemoteFollower>();
        public string Dir = "Down";
        /// <summary>
        /// Cell the root is currently walking to; the current leg is finished when the position
        /// equals it.
        /// </summary>
        public Vector3 TargetPos;
        public int State;
        public string VehicleId = "";   // 非空 = 驾战车
        public string SkinId = "";
        public float AnimTimer;
        public int AnimIndex;           // 行走图帧序号
        public string DisplayName = ""; // 头上名牌
        public RemoteAnimDriver Driver;
        public Sprite[] SpUp;
        public Sprite[] SpDown;
        public Sprite[] SpLeft;
        public Sprite[] SpRight;
        public bool BattleHidden;
        public bool Left;

        /* 走行图路径：线段横平竖直，转弯处插入拐角格。 */
        private readonly List<Vector3> _pathPos = new List<Vector3>();
        /// <summary>
        /// Pending waypoints after TargetPos and _seg2Target, each with its own direction; Tick
        /// takes them from the front.
        /// </summary>
        private readonly List<string> _pathDir = new List<string>();
        private Vector3 _seg2Target;
        private string _seg2Dir;
        /// <summary>
        /// Holds one pending second leg, used when a turn arrives while walking straight. It stays
        /// out of the path lists until a further turn arrives.
        /// </summary>
        private bool _hasSeg2;
        /// <summary>
        /// Sender speed in cells per second. It starts at 5 and NotePushForSpeed refines it.
        /// </summary>
        private float _measuredSpeed = 5f;
        private Vector3 _speedRefPos;
        private float _speedRefTime;
        /// <summary>
        /// In buffered playback, the first cell after a pause plays this fraction of a step
        /// interval after it arrives, e.g. 0.35 × 0.2 s = 0.07 s at speed 5.
        /// </summary>
        const float FirstCellDelayFraction = 0.35f;
        /* 发送方相邻两格推送距离 >4 格 → 真瞬移/重定位，远端跟跳。 */
        const float SnapJumpCells = 4f;

        readonly Queue<MoveSnap> _moveQueue = new Queue<MoveSnap>();
        /// <summary>
        /// Due is unscaled time for timed snapshots and is not read for untimed ones, which follow
        /// _playDue on scaled time.
        /// </summary>
        struct MoveSnap { public ScenePlayerInfo P; public float Due; public bool Timed; }
        /// <summary>
        /// Last applied snapped cell, used for jump detection, as the start of the follower chain
        /// and as the formation anchor.
        /// </summary>
        Vector3 _lastCell;
        bool _hasLastCell;
        float _lastChainLog;
        /// <summary>
        /// When more snapshots than this are waiting, the oldest are dropped.
        /// </summary>
        const int MaxQueuedCells = 8;
        /* 无 ts 的缓冲播放：至少攒 2 格，或等待超时后再播。 */
        const int MinBufferCells = 2;
        const float BufferWaitTimeout = 0.25f;
        float _playDue;
        float _lastApplyTime;
        float _playInterval;
        /// <summary>
        /// Walking runs 5% faster than one cell per step interval.
        /// </summary>
        const float WalkMargin = 1.05f;
        /* 推送快照附带 ts/seq 时启用时间轴插值播放。 */
        public static bool UseSnapshotTimeline = true;
        /// <summary>
        /// Timed snapshots play this long behind the sender's timeline.
        /// </summary>
        const float SnapshotDelay = 0.22f;         // 镜像延迟 0.22s
        const float ClockResyncPeriod = 10f;       // 时钟偏移每 10s 强制重新同步
        int _lastSeq;
        float _clockOffset = float.MaxValue;   // m = 当前游戏时间 - ts；按 10s 重同步刷新
        float _clockOffsetAt;
        float _timelineInterval;               // 按推送 ts 学习的移动间隔
        bool _hasPushTs;
        float _lastPushTs;
        /// <summary>
        /// Accumulated only for logging.
        /// </summary>
        int _lostPushCount;                    // 推送 seq 缺跳累计
        /* 可观测：发送方实际移动速度（格/秒）。 */
        int _speedWinCells;
        float _speedWinStart;
        bool _hasPushCell;
        Vector3 _pushCell;
        const float AnimPerFrameDistance = 0.5f; /* 走动 0.5 格切一帧 */
        float _animTravelled;
        float _idleTime;
        /// <summary>
        /// Reset whenever the root moves or legs are pending. After 0.12 s idle, followers are told
        /// to finish moving.
        /// </summary>
        float _leaderIdleTime;   /* 领队连续没动的时间（秒），0.12s 后视为停稳 */

        /// <summary>
        /// Gives the corner of an L-shaped move that finishes the current axis first. Moving Right
        /// from (1,1) towards (3,4) gives (3,1); moving Up gives (1,4). z is fixed at -1.
        /// </summary>
        static Vector3 CornerOf(Vector3 from, string fromDir, Vector3 to)
        {
            if (!IsVertical(fromDir)) return new Vector3(to.x, from.y, -1f);
            return new Vector3(from.x, to.y, -1f);
        }

        /* 伙伴链：伙伴0 走向主人格上一格，伙伴1 走向伙伴0 让出的格，依次类推。 */
        void DriveFollowerChain(Vector3 startCell)
        {
            // Each follower's returned cell becomes the next follower's goal, so the chain
            // advances one step for each leader step.
            Vector3 cell = startCell;
            for (int i = 0; i < _order.Count; i++)
            {
                RemoteFollower f = _order[i];
                if (f == null || f.Controller == null) continue;
                cell = f.MoveToPos(cell);
            }
        }

        public float MeasuredSpeed { get { return _measuredSpeed; } }

        public void QueueMove(ScenePlayerInfo p)
        {
            // Pushed positions are snapped to cell centres before any comparison.
            Vector3 target = SnapCell(new Vector3(p.x, p.y, -1f));
            /* 战斗场景队友看不见 Root（SyncActive 已隐藏）：战斗内直接 Apply 吸附终点，清空缓冲防堆积。 */
            if (BattleHidden)
            {
                // The queue and the speed window are reset so nothing piles up while the avatar is
                // hidden.
                _moveQueue.Clear();
                _hasPushCell = false;
                Apply(p, false);
                return;
            }
            /* 目标距上次格中心 >4 格 → 真瞬移/重定位，清缓冲吸附主队+整队归位（不交给回放插值） */
            if (_hasLastCell && Vector3.Distance(_lastCell, target) > SnapJumpCells)
            {
                // Example: last cell (0.5,0.5) and target (5.5,0.5) are 5 cells apart, so the
                // avatar and its formation snap instead of walking.
                float jumpD = Vector3.Distance(_lastCell, target);
                _moveQueue.Clear();
                _hasPushCell = false;
                Debug.Log("[SameScreen] 化身跳变瞬移 (" + _lastCell.x.ToString("0.#") + "," + _lastCell.y.ToString("0.#") + ") → ("
                          + target.x.ToString("0.#") + "," + target.y.ToString("0.#") + ") 落差 " + jumpD.ToString("0.#") + " 格 → 清缓冲并整队归位");
                Apply(p, false);
                return;
            }
            /* 推送快照附带 ts/seq → 时间轴回放，无 ts 走缓冲节奏播放。 */
            bool timed = UseSnapshotTimeline && p.seq > 0 && p.ts > 0;
            if (timed)
            {
                // Only a repeat of the latest sequence is detected.
                if (p.seq == _lastSeq)
                {
                    Debug.Log("[SameScreen] 移动推送**重复** seq=" + p.seq + " → 幂等忽略");
                    return;
                }
                if (_lastSeq > 0 && p.seq > _lastSeq + 1)
                {
                    // Example: last seq 10 and new seq 14 count 3 as lost.
                    _lostPushCount += (p.seq - _lastSeq - 1);
                    Debug.Log("[SameScreen] 移动推送**丢帧**：seq " + _lastSeq + " → " + p.seq
                                + "（丢 " + (p.seq - _lastSeq - 1) + " 条，累计 " + _lostPushCount + "）");
                }
                else if (_lastSeq > 0 && p.seq < _lastSeq)
                    Debug.Log("[SameScreen] 移动推送序号回退 " + _lastSeq + " → " + p.seq + "（按重新基线处理）");
                // A lower sequence becomes the new baseline and is not rejected.
                _lastSeq = p.seq;
            }
            // Every accepted push, timed or not, feeds the speed estimate.
            NotePushForSpeed(target);
            float due = 0f; /* 秒，unscaledTime 基准 */
            if (timed)
            {
                /* 时钟偏移 m = 当前游戏时间 - ts：每 10s 强制同步一次，期间遇到更小值再更新。 */
                float offset = Time.unscaledTime - p.ts;
                // Example: at local time 100.0 a push with ts 40.0 gives offset 60 and due 100.22.
                // A later push with ts 40.2 arriving at 100.25 has offset 60.05, which is larger,
                // so 60 is kept and due is 100.42. The 10 s resync lets the offset grow again.
                if (_clockOffset == float.MaxValue || Time.unscaledTime - _clockOffsetAt > ClockResyncPeriod)
                {
                    _clockOffset = offset;
                    _clockOffsetAt = Time.unscaledTime;
                }
                else if (offset < _clockOffset)
                    _clockOffset = offset;
                due = p.ts + _clockOffset + SnapshotDelay;
                if (_hasPushTs)
                {
                    float pushInterval = p.ts - _lastPushTs;
                    // Only gaps between 0.05 s and 1 s are learned. The first one becomes the
                    // interval directly, and later ones move it 25% of the way; 0.2 then 0.3 gives
                    // 0.225.
                    if (pushInterval > 0.05f && pushInterval < 1.0f)
                        _timelineInterval = _timelineInterval <= 0.02f ? pushInterval : Mathf.Lerp(_timelineInterval, pushInterval, 0.25f);
                }
                _lastPushTs = p.ts;
                _hasPushTs = true;
            }
            _moveQueue.Enqueue(new MoveSnap { P = p, Due = due, Timed = timed });
            while (_moveQueue.Count > MaxQueuedCells) _moveQueue.Dequeue();
            // After more than 0.45 s without playback, untimed playback restarts from the measured
            // speed with a short first delay. This uses scaled Time.time, unlike the unscaled
            // timeline.
            if (!timed && Time.time - _lastApplyTime > 0.45f)
            {
                _playInterval = StepInterval;
                _playDue = Time.time + _playInterval * FirstCellDelayFraction;
            }
        }

        /// <summary>
        /// Seconds per cell, with speed floored at 1.2 cells/s: speed 5 gives 0.2 s, and speed 0.5
        /// gives about 0.83 s.
        /// </summary>
        float StepInterval => 1f / Mathf.Max(1.2f, _measuredSpeed);

        /* 追赶用走速：时间轴间隔优先；其次缓冲播放间隔；再次实测速度。 */
        public float WalkSpeed
        {
            get
            {
                // Example: a learned timeline interval of 0.2 s gives 1.05 / 0.2 = 5.25 cells/s,
                // inside the 1.5–12 clamp.
                float step = _timelineInterval > 0.02f ? _timelineInterval : _playInterval > 0.02f ? _playInterval : StepInterval;
                return Mathf.Clamp(WalkMargin / step, 1.5f, 12f);
            }
        }

        /// <summary>当前一段走完后才取队首快照播放：带 ts 的按时间轴到点播放，不带 ts 的按缓冲节奏播放。</summary>
        public void DrainMove()
        {
            // With the root gone, queued moves are dropped and the next push counts as coming
            // after a pause.
            if (Root == null) { _moveQueue.Clear(); _lastApplyTime = 0f; return; }
            if (_moveQueue.Count == 0) { return; }
            Vector3 diff = TargetPos - Root.transform.position;
            // A snapshot is taken only once the current leg has reached TargetPos.
            if (diff.sqrMagnitude > 1e-6f) return; /* 本轮还没走完 → 先让它补齐 */
            MoveSnap snap = _moveQueue.Peek();
            bool timed = snap.Timed;
            if (timed)
            {
                if (Time.unscaledTime < snap.Due) return;
            }
            else
            {
                // Untimed playback waits until two snapshots are buffered, unless the last
                // playback is already BufferWaitTimeout old.
                if (_moveQueue.Count < MinBufferCells && Time.time - _lastApplyTime < BufferWaitTimeout) return;
                if (_playInterval <= 0.02f) _playInterval = StepInterval;
                // A due time more than two intervals in the past is pulled up to now, so a stall
                // does not release a burst of catch-up cells.
                if (_playDue < Time.time - _playInterval * 2f) _playDue = Time.time;
                if (Time.time < _playDue) return;
            }
            int cells = _moveQueue.Count;
            Apply(_moveQueue.Dequeue().P, true);
            _lastApplyTime = Time.time;
            // Timed snapshots leave the buffered cadence untouched.
            if (timed) return;

            float step = StepInterval;
            // A backlog of two or more cells (counted with the one just applied) shortens the
            // interval by 2% per step; applying the last queued cell lengthens it by 2%. The clamp
            // keeps it within 0.7×–1.4× of StepInterval (0.14–0.28 s at speed 5).
            if (cells >= 2) _playInterval *= 0.98f;
            else if (cells == 1) _playInterval *= 1.02f;
            _playInterval = Mathf.Clamp(_playInterval, step * 0.7f, step * 1.4f);
            // The next due time is chained from the previous one rather than from now, so the
            // rhythm stays even. The restart above keeps it from lagging far behind.
            _playDue = Mathf.Max(Time.time, _playDue) + _playInterval;
        }

        static Vector3 SnapCell(Vector3 p)
        {
            // Cell centres sit on half-integers: x = 3.2 gives Round(2.7) = 3, so 3.5; x = 3.9
            // gives Round(3.4) = 3, so also 3.5.
            return new Vector3(Mathf.Round(p.x - 0.5f) + 0.5f, Mathf.Round(p.y - 0.5f) + 0.5f, p.z);
        }

        /* 统计发送方每秒移动格数，吸附到 2.5 / 5 / 7.5 档位后平滑更新 _measuredSpeed。 */
        void NotePushForSpeed(Vector3 target)
        {
            // The first push only starts the measuring window.
            if (!_hasPushCell)
            {
                _hasPushCell = true;
                _pushCell = target;
                _speedWinStart = Time.time;
                _speedWinCells = 0;
                return;
            }
            // Pushes that repeat the same cell are not counted.
            if ((target - _pushCell).sqrMagnitude <= 0.01f) return;
            _pushCell = target;
            _speedWinCells++;
            float elapsed = Time.time - _speedWinStart;
            // A speed is computed only after at least 0.8 s and 3 cells.
            if (elapsed < 0.8f || _speedWinCells < 3) return;
            // Example: 4 cells in 0.9 s is 4.44, nearest tier 5, so an estimate of 2.5 moves to
            // 2.5 + 0.6 × 2.5 = 4.0. Rates outside 1.2–12 are ignored, but the window restarts
            // either way.
            float speed = _speedWinCells / elapsed;
            if (speed > 1.2f && speed < 12f)
            {
                float[] tiers = new float[] { 2.5f, 5f, 7.5f };
                int best = 0;
                for (int i = 1; i < tiers.Length; i++)
                    if (Mathf.Abs(speed - tiers[i]) < Mathf.Abs(speed - tiers[best])) best = i;
                speed = tiers[best];
                _measuredSpeed = Mathf.Lerp(_measuredSpeed, speed, 0.6f);
            }
            _speedWinStart = Time.time;
            _speedWinCells = 0;
        }

        void ClearPath()
        {
            _hasSeg2 = false;
            _pathPos.Clear();
            _pathDir.Clear();
        }

        void ResetTimeline()
        {
            // After a snap, the next timed push sets a fresh sequence baseline and clock offset;
            // the learned interval is kept.
            _lastSeq = 0;
            _clockOffset = float.MaxValue;
            _clockOffsetAt = 0f;
            _hasPushTs = false;
        }

        public void RefreshNamePlate()
        {
            if (Root == null) return;
            HeadNamePlate plate = Root.GetComponentInChildren<HeadNamePlate>(true);
            if (plate == null) return;
            // Units other than the main one get their name nodes hidden instead of a name.
            if (UnitId != "main1")
            {
                SameScreenAgent.HideNamePlate(Root);
                return;
            }
            string name = DisplayName ?? "";
            // A left player keeps its name with the left marker until the next Apply clears Left.
            if (Left) name += "（离开）";
            plate.SetName(name);
        }

        public void SyncActive()
        {
            if (Root == null) return;
            // Visible when not hidden by battle and either in state 0 or in a vehicle. State 1
            // with a vehicle stays visible; state 1 on foot is hidden.
            bool want = !BattleHidden && (State == 0 || !string.IsNullOrEmpty(VehicleId));
            bool wasActive = Root.activeSelf;
            if (Root.activeSelf != want) Root.SetActive(want);
            // When the avatar becomes visible, the followers are lined up behind the root, because
            // they did not follow while it was hidden.
            if (want && !wasActive) AlignFormation();
        }

        static Vector3 DirVecOf(string dir)
        {
            // Any other direction string, including empty, maps to down.
            switch (dir) { case "Up": return Vector3.up; case "Left": return Vector3.left; case "Right": return Vector3.right; default: return Vector3.down; }
        }

        /* 伙伴按队列顺序排在主人格身后（朝向反方向，每人一格）。 */
        void AlignFormation()
        {
            if (Root == null || _order.Count == 0) return;
            Vector3 facing = DirVecOf(string.IsNullOrEmpty(Dir) ? "Down" : Dir);
            // Example: facing Up at (2.5,3.5) puts follower 0 at (2.5,2.5) and follower 1 at
            // (2.5,1.5).
            Vector3 pos = _hasLastCell ? _lastCell : Root.transform.position;
            for (int i = 0; i < _order.Count; i++)
            {
                RemoteFollower f = _order[i];
                if (f == null || f.Controller == null || f.Root == null) continue;
                pos -= facing * RemoteFollower.GridStep;
                f.PlaceAt(pos);
            }
        }

        static bool IsVertical(string dir)
        {
            return dir == "Up" || dir == "Down";
        }

        /// <summary>把 p 的化身表现刷成推送里的样子：战车图 / 人物图 / 名牌 / 跟随组，然后按 smooth 吸附或排入行走路径。</summary>
        public void Apply(ScenePlayerInfo p, bool smooth)
        {
            if (Root == null) return;
            // Look and visibility are refreshed before position, so the snap or walk below already
            // uses the new sheets.
            DisplayName = p.name;
            Left = false;
            RefreshNamePlate();
            string dir = string.IsNullOrEmpty(p.dir) ? "Down" : p.dir;
            State = p.state;
            string vid = string.IsNullOrEmpty(p.vehicleId) ? "" : p.vehicleId;
            if (vid != VehicleId)
            {
                VehicleId = vid;
                ApplyVehicleSheets(vid);
            }
            string skin = p.skinId ?? "";
            if (skin != SkinId)
            {
                SkinId = skin;
                if (string.IsNullOrEmpty(vid)) ApplyVehicleSheets("");
            }
            SyncFollowers(p.followers);
            SyncActive();

            Vector3 cell = SnapCell(new Vector3(p.x, p.y, -1f));
            // A far jump found during playback is handled as a snap even when smoothing was
            // requested.
            bool jump = smooth && _hasLastCell && Vector3.Distance(_lastCell, cell) > SnapJumpCells;
            if (jump)
                Debug.Log("[SameScreen] 播放时发现跳变（兜底）→ 按瞬移处理，落差 " + Vector3.Distance(_lastCell, cell).ToString("0.#") + " 格");
            // The chain starts from the previous cell, read before _lastCell is overwritten, so
            // follower 0 walks towards the cell the root is leaving.
            if (!jump && smooth && _hasLastCell && (cell - _lastCell).sqrMagnitude > 0.01f)
                DriveFollowerChain(_lastCell);
            _lastCell = cell;
            _hasLastCell = true;

            if (!smooth || jump)
            {
                // Snapping discards queued moves, timeline state and pending legs so nothing walks
                // back afterwards.
                _moveQueue.Clear();
                ResetTimeline();
                _lastApplyTime = 0f;
                Dir = dir;
                ClearPath();
                TargetPos = cell;
                Root.transform.position = TargetPos;
                // Shows frame 0 of the sheet for the current facing.
                if (Driver != null) Driver.Stop(SheetsOf(Dir));
                AlignFormation();
                return;
            }

            // Moving means the current leg is not finished.
            bool moving = (Root.transform.position - TargetPos).sqrMagnitude > 0.0001f;
            if (_pathPos.Count > 0)
            {
                int last = _pathPos.Count - 1;
                // On the same axis as the final waypoint, the waypoint is stretched to the new
                // cell instead of a new one being added.
                if (IsVertical(_pathDir[last]) == IsVertical(dir))
                {
                    _pathPos[last] = cell;
                    _pathDir[last] = dir;
                    return;
                }
                Vector3 corner = CornerOf(_pathPos[last], _pathDir[last], cell);
                // A corner closer than 0.05 to the waypoint is skipped, avoiding zero-length legs.
                if (Vector2.Distance(_pathPos[last], corner) > 0.05f)
                {
                    _pathPos.Add(corner);
                    _pathDir.Add(_pathDir[last]);
                }
                _pathPos.Add(cell);
                _pathDir.Add(dir);
                return;
            }
            if (_hasSeg2)
            {
                // A pending second leg on the same axis is stretched. A further turn moves it into
                // the path list with its own corner.
                if (IsVertical(dir) == IsVertical(_seg2Dir))
                {
                    _seg2Target = cell;
                    _seg2Dir = dir;
                    return;
                }
                _pathPos.Add(_seg2Target);
                _pathDir.Add(_seg2Dir);
                Vector3 corner = CornerOf(_seg2Target, _seg2Dir, cell);
                if (Vector2.Distance(_seg2Target, corner) > 0.05f)
                {
                    _pathPos.Add(corner);
                    _pathDir.Add(_seg2Dir);
                }
                _pathPos.Add(cell);
                _pathDir.Add(dir);
                _hasSeg2 = false;
                return;
            }
            // When standing still, or continuing on the same axis, the current leg is retargeted
            // directly.
            if (!moving || IsVertical(Dir) == IsVertical(dir))
            {
                Dir = dir;
                TargetPos = cell;
                return;
            }
            /* 正在走且方向转 90°：先走到拐角，再走第二段。 */
            bool vertical = IsVertical(Dir);
            // Example: walking Right towards (5.5,2.5), a new Up cell (7.5,4.5) is ahead, so the
            // avatar walks to the turn (7.5,2.5) first, then up. A cell behind, or a turn at the
            // current target, is walked to directly.
            bool ahead = vertical
                ? (Dir == "Up" ? cell.y >= TargetPos.y : cell.y <= TargetPos.y)
                : (Dir == "Right" ? cell.x >= TargetPos.x : cell.x <= TargetPos.x);
            Vector3 turn = vertical ? new Vector3(TargetPos.x, cell.y, -1f) : new Vector3(cell.x, TargetPos.y, -1f);
            if (!ahead || Vector2.Distance(TargetPos, turn) < 0.05f)
            {
                Dir = dir;
                TargetPos = cell;
                return;
            }
            _seg2Target = cell;
            _seg2Dir = dir;
            _hasSeg2 = true;
            TargetPos = turn;
        }

        /// <summary>战车图优先；找不到战车图且是 taxi_ 系列时退回 taxi_01；无车时换回人物行走图。</summary>
        public void ApplyVehicleSheets(string vehicleId)
        {
            // With a vehicle, its own TankConfig sheets are used, or "taxi_01" for "taxi_" ids. If
            // nothing is found, the old sheets stay and a warning is logged.
            if (!string.IsNullOrEmpty(vehicleId))
            {
                Sprite[] su, sd, sl, sr;
                if (!SameScreenAgent.TrySheetsFromConfig(1, vehicleId, out su, out sd, out sl, out sr))
                {
                    if (vehicleId.StartsWith("taxi_")) SameScreenAgent.TrySheetsFromConfig(1, "taxi_01", out su, out sd, out sl, out sr);
                }
                if (su != null) { SpUp = su; SpDown = sd; SpLeft = sl; SpRight = sr; }
                else Debug.LogWarning("[SameScreen] 找不到战车图 vehicleId=" + vehicleId);
            }
            else if (!SameScreenAgent.TrySheetsFromConfig(0, UnitId, SkinId, out SpUp, out SpDown, out SpLeft, out SpRight))
                SameScreenAgent.LoadDefaultSheets(out SpUp, out SpDown, out SpLeft, out SpRight); /* 回到人形：换回人物行走图 */
            // In every case the idle frame is redrawn with the current sheets.
            if (Driver != null) Driver.Stop(SheetsOf(Dir));
        }

        Sprite[] SheetsOf(string dir)
        {
            switch (dir) { case "Up": return SpUp; case "Left": return SpLeft; case "Right": return SpRight; default: return SpDown; }
        }

        public void Tick(float dt)
        {
            // Inactive or hidden avatars do not advance; their pending legs stay as they are.
            if (Root == null || !Root.activeSelf) return;
            if (State != 0 && string.IsNullOrEmpty(VehicleId)) return;

            Transform t = Root.transform;
            // One frame's movement budget can span several legs. At 5.25 cells/s and dt 0.1 the
            // root moves 0.525; if the target is 0.3 away, the remaining 0.225 continues towards
            // the next waypoint.
            float remain = WalkSpeed * dt;
            bool moved = false;
            float travelled = 0f;
            while (remain > 0f)
            {
                Vector3 delta = TargetPos - t.position;
                float dist = delta.magnitude;
                if (dist <= 0.0001f)
                {
                    // Pending legs run in this order: the second leg first, then the path
                    // waypoints from front to back.
                    if (_hasSeg2) { TargetPos = _seg2Target; Dir = _seg2Dir; _hasSeg2 = false; continue; }
                    if (_pathPos.Count > 0) { TargetPos = _pathPos[0]; Dir = _pathDir[0]; _pathPos.RemoveAt(0); _pathDir.RemoveAt(0); continue; }
                    break;
                }
                if (dist <= remain) { t.position = TargetPos; remain -= dist; travelled += dist; moved = true; }
                else { t.position = t.position + delta / dist * remain; travelled += remain; remain = 0f; moved = true; }
            }
            /* 按走过的距离切帧：每走 0.5 格切一帧，停下 0.15s 后回到站立帧。 */
            if (moved)
            {
                _idleTime = 0f;
                _animTravelled += travelled;
                // One animation frame per 0.5 cells travelled, so a long step can advance several
                // frames at once.
                while (_animTravelled >= AnimPerFrameDistance) { _animTravelled -= AnimPerFrameDistance; AnimIndex++; if (Driver != null) Driver.PlayFrame(SheetsOf(Dir), AnimIndex); }
            }
            else
            {
                _idleTime += dt;
                // After 0.15 s without motion, the standing frame is shown and the distance
                // counter resets.
                if (_idleTime > 0.15f) { _animTravelled = 0f; if (Driver != null) Driver.Stop(SheetsOf(Dir)); }
            }
            if (moved || _hasSeg2 || _pathPos.Count > 0) _leaderIdleTime = 0f; else _leaderIdleTime += dt;
            bool leaderSettled = _leaderIdleTime > 0.12f;
            for (int i = 0; i < Followers.Count; i++)
            {
                RemoteFollower f = Followers[i]; if (f == null) continue;
                // Followers use the same speed as the root, so the chain keeps pace.
                f.SetSpeed(WalkSpeed);
                // Repeated every frame once the leader has settled; followers still walking keep
                // the request until they arrive.
                if (leaderSettled) f.OnMoveEnd();
                f.Pump();
            }
        }

        public void DestroyAll()
        {
            foreach (RemoteFollower f in Followers)
                if (f != null && f.Root != null) Destroy(f.Root);
            Followers.Clear();
            if (Root != null) Destroy(Root);
        }

        // ---------- 伙伴/战车 ----------
        public void SyncFollowers(FollowerWrap[] list)
        {
            Dictionary<string, FollowerWrap> want = new Dictionary<string, FollowerWrap>();
            // Duplicate unit ids keep the last entry, and entries without an id are ignored.
            if (list != null) foreach (FollowerWrap w in list) if (w != null && !string.IsNullOrEmpty(w.unitId)) want[w.unitId] = w;

            bool rebind = false;
            for (int i = Followers.Count - 1; i >= 0; i--)
            {
                // Followers missing from the new list are destroyed, which forces a formation
                // realign.
                if (!want.ContainsKey(Followers[i].UnitId))
                { if (Followers[i].Root != null) Destroy(Followers[i].Root); Followers.RemoveAt(i); rebind = true; }
            }
            /* 锚点链：主人格 → 伙伴0 → 伙伴1 …，按推送名单顺序排列。 */
            List<RemoteFollower> ordered = new List<RemoteFollower>();
            List<string> keys = new List<string>(want.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                string uid = keys[i];
                RemoteFollower f = Followers.Find(x => x.UnitId == uid);
                if (f == null)
                {
                    // A new follower is cloned at the root's position, under the same parent.
                    f = RemoteFollower.Create(Root, uid);
                    if (f == null) continue;
                    Followers.Add(f);
                    rebind = true;
                }
                // Vehicle sheets are rebuilt on every sync; the skin only when it has changed.
                f.SetVehicle(want[uid].vehicleId ?? "");
                f.SetSkin(want[uid].skinId ?? "");

                // Anchors form a chain: entry 0 follows the root, and each later entry follows the
                // one before it.
                Transform anchor = i == 0 ? Root.transform : ordered[i - 1].Root.transform;
                bool anchorChanged = f.Controller == null || f.FaceTeamer != anchor.gameObject;
                if (anchorChanged) rebind = true;
                f.SetLeader(anchor);
                // Earlier followers draw above later ones: entry 0 gets 28 and entry 1 gets 27.
                f.SetSortingOrder(28 - i);
                if (anchorChanged && f.Controller != null)
                {
                    Vector3 leaderCell = _hasLastCell ? _lastCell : anchor.position;
                    Vector3 facing = DirVecOf(string.IsNullOrEmpty(Dir) ? "Down" : Dir);
                    // Example: with the leader at (4.5,4.5) facing Down, entry 1 spawns at
                    // (4.5,6.5), two cells behind.
                    f.Snap(leaderCell - facing * (RemoteFollower.GridStep * (i + 1)));
                    Debug.Log("[SameScreen] 伙伴出生 unitId=" + uid + " @(" + (leaderCell.x - facing.x * (i + 1)) + "," + (leaderCell.y - facing.y * (i + 1)) + ") 主人格=(" + leaderCell.x + "," + leaderCell.y + ") 主人=" + Root.name);
                }
                ordered.Add(f);
            }
            _order.Clear();
            _order.AddRange(ordered);
            // Any removal, creation or anchor change realigns the whole formation, replacing the
            // individual placements above.
            if (rebind) AlignFormation();
        }
    }

    /// <summary>跟随队员远端单位：行走复用本机 TeamFollowerControl（MoveToPos / OnPlayerMoveEnd），
    /// 行走图按 unitId 从配置读取，驾车时换成 TankConfig 战车图。</summary>
    public class RemoteFollower
    {
        /// <summary>
        /// Size of one cell in world units; formation spacing and spawn offsets use it.
        /// </summary>
        public const float GridStep = 1f;
        public string UnitId = "";
        public string SkinId = "";
        public string VehicleId = "";
        public GameObject Root;
        public TeamFollowerControl Controller;    // 本机伙伴控制器
        public GameObject FaceTeamer;             // 跟随的锚点（队长或上一个伙伴）

        Sprite[] _up, _down, _left, _right;
        bool _inited;
        static bool _initWarnLogged;
        /// <summary>
        /// Only the latest pending waypoint is kept; a newer one replaces it.
        /// </summary>
        bool _queued; Vector3 _queuedCell; bool _wantStop; // 排队路点 + 收尾请求
        float _stuckTime;
        Vector3 _stuckPos;
        /// <summary>
        /// Last requested moveable flag, kept only for the stuck log.
        /// </summary>
        bool _moveableWant;

        // ---------- 构造 ----------
        public static RemoteFollower Create(GameObject hostRoot, string unitId)
        {
            GameObject prefab = PrefabUtil.GetPlayerObj();
            if (prefab == null) return null;
            // The follower shares the host's parent, which for avatars is the RemotePlayers
            // holder.
            Transform parent = hostRoot.transform.parent != null ? hostRoot.transform.parent : null;
            GameObject clone = UnityEngine.Object.Instantiate(prefab, parent);
            clone.name = "Follower_" + unitId;
            clone.transform.position = hostRoot.transform.position;

            PlayerContorlNew ctrl = clone.GetComponent<PlayerContorlNew>();
            if (ctrl != null) UnityEngine.Object.Destroy(ctrl);
            foreach (Collider2D col in clone.GetComponentsInChildren<Collider2D>(true))
                UnityEngine.Object.Destroy(col);
            Rigidbody2D rb = clone.GetComponent<Rigidbody2D>();
            if (rb != null) UnityEngine.Object.Destroy(rb);
            /* 名牌：远端伙伴一律不显示。 */
            Transform hn = clone.transform.Find("HeadName");     if (hn != null) hn.gameObject.SetActive(false);
            Transform ht = clone.transform.Find("HeadNameText"); if (ht != null) ht.gameObject.SetActive(false);

            RemoteFollower f = new RemoteFollower { UnitId = unitId, Root = clone };
            f.Controller = clone.GetComponent<TeamFollowerControl>();
            if (f.Controller == null) f.Controller = clone.AddComponent<TeamFollowerControl>();
            // With no FaceTeamer yet, the controller is initialised with the follower itself as
            // the lead.
            f.Rebind();
            return f;
        }

        /// <summary>用当前 FaceTeamer 重新初始化控制器（换锚点之后都要重建），再刷入行走图。</summary>
        void Rebind()
        {
            if (Controller == null || Root == null) return;
            GameObject lead = FaceTeamer != null ? FaceTeamer : Root;
            bool first = !_inited;
            Vector3 keepTarget = Controller.targetPosition;
            // targetPosition is saved before Init and written back after it: the current position
            // on the first bind, the previous target on later ones.
            try { Controller.Init(lead, null, null); }
            catch (Exception e) {
                /* 远端单位不在本地存档，Init 查不到配置时会抛异常；整场只提示一次。 */
                if (!_initWarnLogged) { _initWarnLogged = true;
                    // The flag is static, so all followers share this single warning.
                    Debug.LogWarning("[SameScreen] 伙伴 Init 查本地配置失败（正常：远端单位不在本地存档，行走图由 SetSheets 兜底灌入；本条整场只提示一次）：" + e.Message); }
            }
            Controller.targetPosition = first ? Root.transform.position : keepTarget;
            _inited = true;
            ApplySheets();
        }

        /// <summary>把行走图刷入控制器；没有可用图集 → 关控制器。</summary>
        void ApplySheets()
        {
            if (Controller == null) return;
            // Without down frames the controller is disabled, and the follower stands still until
            // sheets arrive.
            if (_down == null || _down.Length == 0) { Controller.enabled = false; return; }
            // Re-enabling drops any waypoint queued while the controller was disabled.
            if (!Controller.enabled) { Controller.enabled = true; _queued = false;
                Debug.Log("[SameScreen] 伙伴就绪 unitId="+UnitId+" 帧数="+_down.Length+" 速度="+Controller.moveSpeed+" 位置="+Root.transform.position); }
            Controller.spriteArrUp = _up; Controller.spriteArrDown = _down; Controller.spriteArrLeft = _left; Controller.spriteArrRight = _right;
            try { Controller.UpdateSprite();
                /* 已在目标格时立即收尾，避免控制器继续自行移动。 */
                if (AtTarget) { SetMoveable(false); Controller.OnPlayerMoveEnd(); }
            } catch(Exception e) { Debug.LogWarning("[SameScreen] 伙伴刷行走图异常：" + e.Message); }
        }

        // ---------- 移动接口 ----------
        public bool AtTarget
        {
            get
            {
                // Missing parts count as arrived, so callers never wait on them.
                if (Controller == null || Root == null) return true;
                return (Root.transform.position - Controller.targetPosition).sqrMagnitude < 1e-6f;
            }
        }
        /// <summary>
        /// Values outside (1, 20) are ignored; WalkSpeed's 1.5–12 range always passes.
        /// </summary>
        public void SetSpeed(float s) { if (Controller != null && s > 1f && s < 20f) Controller.moveSpeed = s; }

        /// <summary>朝 newPos 走一格（沿差值较大的轴）；还没走到当前目标格时只记下新路点，到达后再走。
        /// 返回本伙伴让出的格（供下一个伙伴跟随）。</summary>
        public Vector3 MoveToPos(Vector3 newPos)
        {
            if (Controller == null || Root == null) return Root != null ? Root.transform.position : Vector3.zero;
            // While still walking, only the newest goal is remembered, and the current target is
            // returned as the next follower's goal.
            if (!AtTarget) { _queued = true; _queuedCell = newPos; return Controller.targetPosition; }
            _wantStop = false; SetMoveable(true);
            Vector3 target = Controller.targetPosition;
            Vector3 delta = newPos - target;
            if (delta.sqrMagnitude < 1e-4f) return target;
            // Takes one step along the larger difference, with ties going to x: target (2.5,2.5)
            // and goal (2.5,5.5) give (2.5,3.5).
            Vector3 cell = Mathf.Abs(delta.x) >= Mathf.Abs(delta.y)
                ? new Vector3(target.x + Mathf.Sign(delta.x), target.y, target.z)
                : new Vector3(target.x, target.y + Mathf.Sign(delta.y), target.z);
            return Controller.MoveToPos(cell);
        }

        /// <summary>队长停稳时收尾：已在目标格立即停下，否则记下停止请求，到达后由 Pump 处理。</summary>
        public void OnMoveEnd()
        {
            if (Controller == null) return;
            if (AtTarget) { SetMoveable(false); Controller.OnPlayerMoveEnd(); }
            else { _wantStop = true; }
        }

        /// <summary>逐帧推动：卡死检查；到达目标格后执行排队的路点或停止请求。</summary>
        public void Pump()
        {
            if (Controller == null || Root == null) return;
            // The stuck check runs first, so a follower snapped there counts as arrived in the
            // same call.
            CheckStuck();
            if (!AtTarget) return;
            // A queued waypoint takes priority over a stop request, which is cleared.
            if (_queued) { _queued = false; _wantStop = false; SetMoveable(true); Controller.MoveToPos(_queuedCell); }
            if (_wantStop && AtTarget) { _wantStop = false; SetMoveable(false); Controller.OnPlayerMoveEnd(); }
        }

        void SetMoveable(bool v)
        {
            _moveableWant = v;
            if (Controller != null) Controller.SwitchMoveable(v);
        }

        // ---------- 卡死兜底 ----------
        /// <summary>停在两格之间 3 秒未到目标格时，直接吸附回目标格。</summary>
        void CheckStuck()
        {
            Vector3 pos = Root.transform.position;
            // Any motion restarts the stuck timer.
            if ((pos - _stuckPos).sqrMagnitude > 0.0001f)
            {
                _stuckPos = pos;
                _stuckTime = Time.unscaledTime;
                return;
            }
            if (AtTarget)
            {
                _stuckTime = Time.unscaledTime;
                return;
            }
            float stuckFor = Time.unscaledTime - _stuckTime;
            // Three seconds without motion while away from the target triggers the snap; the timer
            // uses unscaled time.
            if (stuckFor < 3f) return;
            _stuckTime = Time.unscaledTime;
            Debug.LogWarning("[SameScreen] 远程伙伴卡死自愈：停在两格之间 " + stuckFor.ToString("0.0") + "s 未到目标点 pos=" + pos.ToString("F2")
                + " 目标格=" + Controller.targetPosition.ToString("F2") + " 排队=" + _queued + " moveable=" + _moveableWant
                + " → 吸附回目标格（单位=" + Root.name + "）");
            Root.transform.position = Controller.targetPosition;
            _stuckPos = Controller.targetPosition;
        }

        /// <summary>把伙伴直接放到指定格并停下（队形对齐用）。</summary>
        public void PlaceAt(Vector3 pos)
        {
            if (Root == null || Controller == null) return;
            // Pending waypoints and stop requests are dropped so the placement holds.
            _queued = false; _wantStop = false;
            Root.transform.position = pos;
            Controller.targetPosition = pos;
            try { SetMoveable(false); Controller.OnPlayerMoveEnd(); }
            catch (Exception e) { Debug.LogWarning("[SameScreen] 伙伴放置异常：" + e.Message); }
        }

        public void Snap(Vector3 pos) { PlaceAt(pos); }

        // ---------- 伙伴车/行走图 ----------
        /// <summary>有车用 TankConfig 战车图（找不到退回 taxi_01），无车用人物行走图（找不到退回 main1）；变化时走 ApplySheets 刷新控制器。</summary>
        public void SetSheets(string unitId, string vehicleId)
        {
            Sprite[] su, sd, sl, sr;
            // With a vehicle, a missing config falls back to "taxi_01". On foot, the unit's config
            // with its skin is used, else "main1" without a skin. If both fail the arrays can be
            // null, and ApplySheets then disables the controller.
            if (!string.IsNullOrEmpty(vehicleId))
            { if (!SameScreenAgent.TrySheetsFromConfig(1, vehicleId, out su, out sd, out sl, out sr))
                SameScreenAgent.TrySheetsFromConfig(1, "taxi_01", out su, out sd, out sl, out sr); }
            else
            { if (!SameScreenAgent.TrySheetsFromConfig(0, unitId, SkinId, out su, out sd, out sl, out sr)) SameScreenAgent.TrySheetsFromConfig(0, "main1", out su, out sd, out sl, out sr); }
            _up = su; _down = sd; _left = sl; _right = sr;
            ApplySheets();
        }

        /// <summary>战车变化（乘客上下车、队员换车辆）：换图集。</summary>
        public void SetVehicle(string vehicleId) { VehicleId = vehicleId ?? ""; SetSheets(UnitId, VehicleId); }
        /// <summary>换皮：与 SetVehicle 一样重建行走图图集。</summary>
        public void SetSkin(string skinId) { string s = skinId ?? ""; if (s == SkinId) return; SkinId = s; SetSheets(UnitId, VehicleId); }
        /// <summary>锚点换人：重新初始化控制器。</summary>
        public void SetLeader(Transform leader)
        {
            GameObject nxt = leader != null ? leader.gameObject : null;
            // With the same anchor there is no rebuild, which keeps the controller's walking
            // state.
            if (nxt == FaceTeamer) return; /* 锚点没变不重建 */
            FaceTeamer = nxt;
            Rebind();
        }

        public void SetSortingOrder(int v)
        {
            if (Root == null || Root.transform.childCount == 0) return;
            // Only the first child's renderer is re-sorted, the same one RemoteAnimDriver draws
            // into.
            SpriteRenderer sr = Root.transform.GetChild(0).GetComponent<SpriteRenderer>();
            if (sr != null) sr.sortingOrder = v;
        }
    }

    /// <summary>方格行走图组件：按帧序号把第一个子节点 SpriteRenderer 的贴图换成 队列[帧序号 % 长度]。</summary>
    public class RemoteAnimDriver : MonoBehaviour
    {
        SpriteRenderer _sr;
        SpriteRenderer Sr()
        {
            // The renderer is looked up once and cached; if the root has no children, later calls
            // try again.
            if (_sr == null && transform != null && transform.childCount > 0)
                _sr = transform.GetChild(0).GetComponent<SpriteRenderer>();
            return _sr;
        }
        public void PlayFrame(Sprite[] sheet, int frame)
        {
            SpriteRenderer sr = Sr();
            if (sr == null || sheet == null || sheet.Length == 0) return;
            // Example: frame 7 on a 4-frame sheet shows index 3.
            sr.sprite = sheet[Mathf.Abs(frame) % sheet.Length];
        }
        public void Stop(Sprite[] idleSheet)
        {
            SpriteRenderer sr = Sr();
            if (sr == null) return;
            // Frame 0 serves as the standing frame.
            if (idleSheet != null && idleSheet.Length > 0) sr.sprite = idleSheet[0];
        }
    }
}
