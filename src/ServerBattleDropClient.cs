/*
 * Makes field equipment drops server-authoritative. An open request (message 59) gets a battle id
 * and seed, and a settle request (message 60) returns the drops, which go into
 * BattleParam.getItems or straight to the bag or warehouse. All state is static and covers one
 * battle at a time. Reset raises a generation counter, so responses and timeout coroutines from
 * older requests do nothing. Callers that ask for settlement while one is in flight wait on that
 * one request, already-granted instance ids are skipped, and failures or timeouts give callers an
 * empty drop list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HunterNet;
using UnityEngine;

/// <summary>野外装备奖励：战斗掉落权威化。</summary>
public static class ServerBattleDropClient
{
    /// <summary>
    /// True from sending an open until it succeeds, fails for good or times out; PrepareForBattle
    /// also sets it without sending.
    /// </summary>
    public static bool Waiting { get { return _waiting; } }
    public static string BattleId { get { return _battleId; } }
    public static long Seed { get { return _seed; } }

    public static void SetServerDropSupported(bool value)
    {
        _serverDropSupported = value;
    }

    /// <summary>
    /// On when the server reported support through SetServerDropSupported, or whenever the session
    /// is on server id 2.
    /// </summary>
    public static bool FeatureEnabled
    {
        get
        {
            return _serverDropSupported
                || NetSession.ServerId == 2;
        }
    }

    /// <summary>本机真实掉落已交由服务端时拦截继续做本地掉落链路。</summary>
    public static bool ProtectionEnabled
    {
        // Active while an open is pending or a battle id is held; BlockLocalEquipment uses it to
        // stop local equipment drops.
        get
        {
            return FeatureEnabled && SaveManager.OnlineMode
                && (_waiting || !string.IsNullOrEmpty(_battleId));
        }
    }

    public static bool NeedServerSettlement
    {
        // Stays true after a prefetch has settled while its list is unused. Example:
        // PrefetchVictorySettlement finishes, so _settled is true and _prefetchedDrops is
        // non-null; the final settle call then takes FetchDrops' settled branch and gets that
        // list.
        get { return FeatureEnabled && !string.IsNullOrEmpty(_battleId) && (!_settled || _prefetchedDrops != null); }
    }

    public static string PeekLastServerDropText()
    {
        return _lastServerDropText ?? "";
    }

    /// <summary>开新战斗并发起开局。</summary>
    public static void BeginRun()
    {
        // Reset runs first, so the nonce is always new here and callbacks from the previous battle
        // become stale.
        Reset();
        if (!FeatureEnabled || !SaveManager.OnlineMode)
        {
            return;
        }
        NetManager nm = NetManager.Instance;
        if (nm == null || !nm.Connected)
        {
            return;
        }
        _waiting = true;
        if (string.IsNullOrEmpty(_battleNonce))
        {
            // The nonce is stored, not regenerated per send, so every SendOpen retry for this
            // battle carries the same value.
            _battleNonce = Guid.NewGuid().ToString("N");
        }
        _openAttempts = 0;
        SendOpen();
    }

    /// <summary>已结算时清快照，但不新开局。</summary>
    public static void PrepareForBattle()
    {
        if (!FeatureEnabled || !SaveManager.OnlineMode)
        {
            return;
        }
        if (_settled)
        {
            // A settled battle is cleared here so the next settle goes to the server instead of
            // reusing old results.
            Reset();
        }
        if (!string.IsNullOrEmpty(_battleId))
        {
            return;
        }
        // Only marks waiting and sends nothing. EnsureRun then returns early because _waiting is
        // set, and the open is left to FetchDrops, which sends one when _openAttempts is 0.
        _waiting = true;
    }

    /// <summary>战斗启动点兜底：补开一次。</summary>
    public static void EnsureRun(string enemyGroup, string enemyIds)
    {
        if (!FeatureEnabled || !SaveManager.OnlineMode)
        {
            return;
        }
        // Skips when an open is already pending or a battle exists, so one battle never sends a
        // second open from here.
        if (_waiting || !string.IsNullOrEmpty(_battleId))
        {
            return;
        }
        NetManager nm = NetManager.Instance;
        if (nm == null || !nm.Connected)
        {
            return;
        }
        _waiting = true;
        if (string.IsNullOrEmpty(_battleNonce))
        {
            _battleNonce = Guid.NewGuid().ToString("N");
        }
        _openAttempts = 0;
        // Non-empty overrides replace the group and enemy ids that SendOpen would otherwise
        // derive.
        SendOpen(enemyGroup, enemyIds);
    }

    /// <summary>服务端权威期间拦截本地拿装备入口。</summary>
    public static bool BlockLocalEquipment(string itemId)
    {
        if (!ProtectionEnabled || string.IsNullOrEmpty(itemId))
        {
            return false;
        }
        // True only for human equipment or tank items, and only while protection is active;
        // consumables and other items pass.
        return IsEquipment(itemId);
    }

    public static bool IsEquipment(string itemId)
    {
        if (string.IsNullOrEmpty(itemId))
        {
            return false;
        }
        ItemData data;
        // Ids missing from the item table count as not equipment.
        if (!DataUtil.itemDataDic.TryGetValue(itemId, out data) || data == null)
        {
            return false;
        }
        return DataUtil.IsHumanEquip(data.itemType) || DataUtil.IsTankItem(data.itemType);
    }

    public static void PrefetchVictorySettlement()
    {
        if (!NeedServerSettlement || _settled || _settleInFlight)
        {
            return;
        }
        // Settles early as a win without escape and keeps the list. A later settle call passes its
        // own win and escaped values, but once settled, FetchDrops ignores them and returns this
        // list.
        FetchDrops(true, false, delegate(List<BattleClientDropDto> drops)
        {
            _prefetchedDrops = drops;
        });
    }

    public static void SettleIntoBattleParam(bool win, bool escaped, Action onDone)
    {
        if (!NeedServerSettlement)
        {
            if (onDone != null)
            {
                onDone();
            }
            return;
        }
        FetchDrops(win, escaped, delegate(List<BattleClientDropDto> drops)
        {
            // Clearing the prefetch first makes NeedServerSettlement false afterwards (settled, no
            // prefetch), so this battle is not applied twice.
            _prefetchedDrops = null;
            ApplyToBattleParam(drops);
            if (onDone != null)
            {
                onDone();
            }
        });
    }

    public static void SettleAndGrantNow(bool win, bool escaped, Action<List<string>> onDone)
    {
        if (!NeedServerSettlement)
        {
            if (onDone != null)
            {
                onDone(new List<string>());
            }
            return;
        }
        FetchDrops(win, escaped, delegate(List<BattleClientDropDto> drops)
        {
            _prefetchedDrops = null;
            List<string> lines = new List<string>();
            foreach (BattleClientDropDto d in drops)
            {
                // Shares the granted-id set with ApplyToBattleParam, so an instance id granted by
                // either path is skipped by both.
                if (!MarkGranted(d))
                {
                    continue;
                }
                ItemInstance ii = BuildItem(d);
                if (ii == null)
                {
                    continue;
                }
                ItemGrant.GrantToBagOrWarehouse(ii);
                // Counts above 1 get a "×n" suffix in the message line.
                lines.Add(ii.num > 1 ? "从残骸中发现了" + ii.GetShowName() + "×" + ii.num + "！"
                    : "从残骸中发现了" + ii.GetShowName() + "！");
            }
            if (onDone != null)
            {
                onDone(lines);
            }
        });
    }

    public static void Reset()
    {
        // Raising the generation makes pending open and settle responses and running timeout
        // coroutines exit without acting.
        _requestGeneration++;
        _battleId = null;
        _seed = 0;
        _battleNonce = null;
        _waiting = false;
        _settled = false;
        _settleInFlight = false;
        _openAttempts = 0;
        _settleAfterOpen = null;
        _openFallback = null;
        _settleWaiters.Clear();
        _settleTicket = 0;
        _prefetchedDrops = null;
        _defeatedEnemies.Clear();
        _grantedInstanceIds.Clear();
        _pendingWin = false;
        _pendingEscaped = false;
    }

    // ---------------- 内部 ----------------

    private static string _battleId;
    private static long _seed;
    private static string _battleNonce;
    private static bool _waiting;
    private static bool _settled;
    private static bool _settleInFlight;
    /// <summary>
    /// Holds drops from an early settle until a later settle call takes them.
    /// </summary>
    private static List<BattleClientDropDto> _prefetchedDrops;
    private static long _settleTicket;
    /// <summary>
    /// Tickets from SendTracked; the timeout routines pass them to CancelPending.
    /// </summary>
    private static long _openTicket;
    /// <summary>
    /// Used only to log how long a settle took.
    /// </summary>
    private static float _settleRequestedAt;
    /// <summary>
    /// Counts SendOpen calls for the current battle; retry and queueing stop at 3.
    /// </summary>
    private static int _openAttempts;
    /// <summary>
    /// Run once an open succeeds so queued settle requests proceed; callers may append to it with
    /// +=.
    /// </summary>
    private static Action _settleAfterOpen;
    /// <summary>
    /// Called with an empty list when the open finally fails or times out, so queued settle callers
    /// still finish.
    /// </summary>
    private static Action<List<BattleClientDropDto>> _openFallback;
    /// <summary>
    /// Win and escape flags saved when settlement is asked for before a battle id exists.
    /// </summary>
    private static bool _pendingWin;
    private static bool _pendingEscaped;
    private static int _requestGeneration;

    /// <summary>
    /// Every callback waiting on the one settle request; FinishSettle drains it.
    /// </summary>
    private static readonly List<Action<List<BattleClientDropDto>>> _settleWaiters = new List<Action<List<BattleClientDropDto>>>();
    /// <summary>
    /// Signatures of defeated enemies, sent as the settle's enemy list when not empty.
    /// </summary>
    private static readonly List<string> _defeatedEnemies = new List<string>();
    private static readonly HashSet<string> _grantedInstanceIds = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Last server drops as "itemId,num" pairs joined by "|".
    /// </summary>
    private static string _lastServerDropText = "";

    private static bool IsCurrentGeneration(int generation)
    {
        return generation == _requestGeneration;
    }

    static void OpenTimeoutGuard(int generation)
    {
        // Without a BattleManager no coroutine starts, so no timeout is armed for that request.
        BattleManager bm = BattleManager.GetInstance();
        if (bm != null)
        {
            bm.StartCoroutine(OpenTimeoutRoutine(generation));
        }
    }

    static System.Collections.IEnumerator OpenTimeoutRoutine(int generation)
    {
        // Real-time wait, so a paused or scaled Time.timeScale does not stretch the 8 seconds.
        yield return new WaitForSecondsRealtime(OpenTimeoutSec);
        // Exits when the battle was reset, the open already resolved, or a battle id arrived.
        if (!IsCurrentGeneration(generation) || !_waiting || !string.IsNullOrEmpty(_battleId))
        {
            yield break;
        }
        Debug.LogWarning("[ServerDrop] open timeout generation=" + generation + " attempts=" + _openAttempts);
        // Raising the generation makes a late open response hit the stale check and be ignored.
        _requestGeneration++;
        _waiting = false;
        // 服务端没回的开局仍占着唯一的请求槽：作废它，后面的请求（收入上报、存档）才能发出
        NetManager nm = NetManager.Instance;
        if (nm != null && nm.Client != null)
        {
            nm.Client.CancelPending(_openTicket, "battle open timeout");
        }
        Action<List<BattleClientDropDto>> fallback = _openFallback;
        _openFallback = null;
        _settleAfterOpen = null;
        if (fallback != null)
        {
            // Queued settle callers get an empty drop list instead of waiting forever.
            fallback(new List<BattleClientDropDto>());
        }
    }

    static void SettleTimeoutGuard(int generation)
    {
        BattleManager bm = BattleManager.GetInstance();
        if (bm != null)
        {
            bm.StartCoroutine(SettleTimeoutRoutine(generation));
        }
    }

    static System.Collections.IEnumerator SettleTimeoutRoutine(int generation)
    {
        yield return new WaitForSecondsRealtime(SettleTimeoutSec);
        if (!IsCurrentGeneration(generation) || !_settleInFlight || _settled)
        {
            yield break;
        }
        Debug.LogWarning("[ServerDrop] settle timeout generation=" + generation + " battle=" + _battleId
            + " waiters=" + _settleWaiters.Count);
        _settleInFlight = false;
        // Raising the generation below also makes the late response fail the generation check.
        _settled = true; // 超时降级面板不带奖励，绝不允许迟到响应再补发。
        _requestGeneration++;
        long ticket = _settleTicket;
        _settleTicket = 0;
        NetManager nm = NetManager.Instance;
        if (nm != null && nm.Client != null)
        {
            nm.Client.CancelPending(ticket, "battle settlement timeout");
        }
        // Every waiter receives an empty list; the battle stays settled with no rewards.
        FinishSettle(null, new List<BattleClientDropDto>());
    }

    static void SendOpen(string enemyGroupOverride = null, string enemyIdsOverride = null)
    {
        NetManager nm = NetManager.Instance;
        if (nm == null || !nm.Connected)
        {
            // Clears waiting so ProtectionEnabled stops blocking local drops when no open can be
            // sent.
            _waiting = false;
            return;
        }
        string group = "";
        if (BattleParam.enemyGroupPrefab != null)
        {
            group = BattleParam.enemyGroupPrefab.name;
        }
        string ids = "";
        try
        {
            // Any exception while building tentative enemies leaves ids empty; the open is still
            // sent.
            ids = BattleManager.BuildTentativeEnemiesInfo().Item1;
        }
        catch
        {
        }
        if (!string.IsNullOrEmpty(enemyGroupOverride))
        {
            group = enemyGroupOverride;
        }
        if (!string.IsNullOrEmpty(enemyIdsOverride))
        {
            ids = enemyIdsOverride;
        }
        BattleRunOpenReq req = new BattleRunOpenReq();
        req.battleNonce = _battleNonce;
        req.roomId = TeamBattleClient.CurrentRoomId;
        req.enemyGroup = group;
        req.enemyIds = ids;
        req.isBoss = BattleParam.isBoss;
        // Dungeon loot uses the location id, or "dungeon" when it is null; otherwise the world tag
        // is sent.
        req.dungeonTag = BattleTuning.DungeonLootStarMax > 0
            ? (BattleParam.locId ?? "dungeon")
            : BuildWorldDropTag();
        req.members = TeamBattleClient.MemberIdsForServerDrop();
        _openAttempts++;
        int generation = _requestGeneration;
        // Each attempt arms its own guard with the current generation; retries do not raise the
        // generation.
        OpenTimeoutGuard(generation);
        _openTicket = nm.Client.SendTracked(59, req, delegate(NetMsg resp)
        {
            if (!IsCurrentGeneration(generation))
            {
                Debug.Log("[ServerDrop] late open response ignored generation=" + generation);
                return;
            }
            if (resp == null || resp.code != 0)
            {
                Debug.LogWarning("[ServerDrop] open failed code="
                    + (resp == null ? -1 : resp.code) + " msg=" + (resp == null ? "" : resp.msg));
                _waiting = false;
                _settleAfterOpen = null;
                // Retries only while a settle caller is queued and fewer than 3 opens were sent.
                // Example: attempts 1 and 2 fail and retry; after attempt 3 fails, 3 < 3 is false
                // and the caller gets an empty list.
                if (_openAttempts < 3 && _openFallback != null)
                {
                    _settleAfterOpen = delegate
                    {
                        Action<List<BattleClientDropDto>> fallback = _openFallback;
                        _openFallback = null;
                        if (fallback != null)
                        {
                            FetchDrops(_pendingWin, _pendingEscaped, fallback);
                        }
                    };
                    // 重试期间照样等待，开局超时兜底才会调用 fallback
                    _waiting = true;
                    SendOpen();
                    return;
                }
                Action<List<BattleClientDropDto>> onFail = _openFallback;
                _openFallback = null;
                if (onFail != null)
                {
                    onFail(new List<BattleClientDropDto>());
                }
                return;
            }
            BattleRunOpenResult res = null;
            try
            {
                // A parse exception leaves res null, which is handled like a response with no
                // battle id.
                res = JsonUtility.FromJson<BattleRunOpenResult>(resp.data);
            }
            catch
            {
            }
            // A missing battle id is not retried; queued callers get an empty list.
            if (res == null || string.IsNullOrEmpty(res.battleId))
            {
                _waiting = false;
                Action<List<BattleClientDropDto>> fallback = _openFallback;
                _openFallback = null;
                _settleAfterOpen = null;
                if (fallback != null)
                {
                    fallback(new List<BattleClientDropDto>());
                }
                return;
            }
            _battleId = res.battleId;
            _seed = res.seed;
            _waiting = false;
            _settled = false;
            Debug.Log("[ServerDrop] open ok battle=" + _battleId + " seed=" + _seed
                + " room=" + req.roomId + " attempt=" + _openAttempts);
            // Clearing _openFallback first means a successful open never also reports failure to
            // the same callers.
            Action after = _settleAfterOpen;
            _settleAfterOpen = null;
            _openFallback = null;
            if (after != null)
            {
                after();
            }
        });
    }

    /// <summary>
    /// Both timeouts are in real-time seconds.
    /// </summary>
    private const float OpenTimeoutSec = 8f;
    private const float SettleTimeoutSec = 8f;
    private static bool _serverDropSupported;

    static string BuildWorldDropTag()
    {
        if (!YierEquipmentDrops.IsBattleInYier)
        {
            return "world";
        }
        // Invariant culture and round-trip float format give the same tag on any locale, e.g.
        // locId "a", x 1.5, y 2 gives "world:yier:a:1.5:2".
        return string.Format(CultureInfo.InvariantCulture, "world:yier:{0}:{1:R}:{2:R}",
            BattleParam.locId, BattleParam.locX, BattleParam.locY);
    }

    static void FetchDrops(bool win, bool escaped, Action<List<BattleClientDropDto>> onDone)
    {
        // Once settled, returns the prefetched list or an empty one and never asks the server
        // again.
        if (_settled)
        {
            if (onDone != null)
            {
                onDone(_prefetchedDrops ?? new List<BattleClientDropDto>());
            }
            return;
        }
        if (string.IsNullOrEmpty(_battleId))
        {
            // With no battle id, the caller is queued on the open and settles when it succeeds. A
            // new open is sent only on the first attempt or when none is pending.
            if (SaveManager.OnlineMode && _openAttempts < 3)
            {
                _openFallback = onDone;
                _pendingWin = win;
                _pendingEscaped = escaped;
                _settleAfterOpen = delegate
                {
                    FetchDrops(_pendingWin, _pendingEscaped, onDone);
                };
                // When an open is already pending, its response or retry carries this request, so
                // nothing more is sent.
                if (_openAttempts == 0 || !_waiting)
                {
                    _waiting = true;
                    SendOpen();
                }
                return;
            }
            if (SaveManager.OnlineMode && _settleAfterOpen != null)
            {
                // 开局重试已用满但还有一次在路上：不再多发，这位调用方跟着它的结果走
                _openFallback += onDone;
                _settleAfterOpen += delegate
                {
                    FetchDrops(_pendingWin, _pendingEscaped, onDone);
                };
                return;
            }
            // Offline, or no attempts left and nothing pending: the caller gets an empty list at
            // once.
            if (onDone != null)
            {
                onDone(new List<BattleClientDropDto>());
            }
            return;
        }
        // 预取和最终弹窗可能并发 settle；防止一次战斗造成重复奖励。
        if (_settleInFlight)
        {
            if (onDone != null)
            {
                _settleWaiters.Add(onDone);
            }
            return;
        }
        // Marked in flight before sending, so calls made meanwhile only join _settleWaiters.
        _settleInFlight = true;
        if (onDone != null)
        {
            _settleWaiters.Add(onDone);
        }
        _settleRequestedAt = Time.realtimeSinceStartup;
        int settleGeneration = _requestGeneration;
        SettleTimeoutGuard(settleGeneration);
        BattleClientSettleReq req = new BattleClientSettleReq();
        req.battleId = _battleId;
        req.roomId = TeamBattleClient.CurrentRoomId;
        req.enemyIds = CurrentEnemyIds();
        req.win = win;
        req.escaped = escaped;
        // The result hash is always sent empty.
        req.resultHash = "";
        NetManager nm = NetManager.Instance;
        // Without a connection the battle is marked settled with no drops, so later calls for it
        // also get nothing.
        if (nm == null || !nm.Connected)
        {
            _settleInFlight = false;
            _settled = true;
            FinishSettle(null, new List<BattleClientDropDto>());
            return;
        }
        Debug.Log("[SettleTiming] drop request battle=" + _battleId);
        _settleTicket = nm.Client.SendTracked(60, req, delegate(NetMsg resp)
        {
            if (!IsCurrentGeneration(settleGeneration))
            {
                Debug.Log("[ServerDrop] late settle response ignored generation=" + settleGeneration);
                return;
            }
            // Drops a response after the timeout has settled the battle or after the in-flight
            // flag was cleared.
            if (_settled || !_settleInFlight)
            {
                Debug.Log("[ServerDrop] duplicate settle response ignored generation=" + settleGeneration);
                return;
            }
            _settleInFlight = false;
            _settleTicket = 0;
            Debug.Log("[SettleTiming] drop response battle=" + _battleId
                + " totalMs=" + ((Time.realtimeSinceStartup - _settleRequestedAt) * 1000f).ToString("0"));
            if (resp == null || resp.code != 0)
            {
                Debug.LogWarning("[ServerDrop] settle failed code="
                    + (resp == null ? -1 : resp.code) + " msg=" + (resp == null ? "" : resp.msg));
                _settled = true;
                FinishSettle(null, new List<BattleClientDropDto>());
                return;
            }
            BattleClientSettleResult res = null;
            try
            {
                res = JsonUtility.FromJson<BattleClientSettleResult>(resp.data);
            }
            catch
            {
            }
            // Settled is set before the waiters run, so a waiter calling FetchDrops again takes
            // the settled branch.
            _settled = true;
            // The drops are copied into a new list; a failed parse or a null drops field gives an
            // empty list.
            List<BattleClientDropDto> drops = res != null && res.drops != null
                ? new List<BattleClientDropDto>(res.drops) : new List<BattleClientDropDto>();
            _lastServerDropText = BuildDropText(drops);
            Debug.Log("[ServerDrop] settle ok battle=" + _battleId + " drops=" + drops.Count
                + " dup=" + (res != null && res.dup));
            FinishSettle(null, drops);
        });
    }

    static string CurrentEnemyIds()
    {
        // Recorded defeat signatures take precedence; the battle manager's enemy info is used only
        // when none were noted.
        if (_defeatedEnemies.Count > 0)
        {
            return string.Join("|", _defeatedEnemies.ToArray());
        }
        try
        {
            BattleManager bm = BattleManager.GetInstance();
            if (bm == null)
            {
                return "";
            }
            ValueTuple<string, string> info = bm.BuildEnemiesInfo();
            return string.IsNullOrEmpty(info.Item1) ? "" : info.Item1;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ServerDrop] build actual enemy ids failed: " + e.Message);
            return "";
        }
    }

    public static void NoteEnemyDefeated(string enemyId, int legendLevel, int hpMax)
    {
        if (string.IsNullOrEmpty(enemyId))
        {
            return;
        }
        // Signature is id@legend@hp with legend at least 0 and hp at least 1, e.g. ("X", -1, 0)
        // gives "X@0@1".
        string sig = enemyId + "@" + Mathf.Max(0, legendLevel) + "@" + Mathf.Max(1, hpMax);
        // 34 条 / 声望反攻是同敌人多生命实例；去重会误判“只打死一个”。
        if (enemyId == "Enemy_REGION_HIPPO" || enemyId == "Enemy_REGION_HIPPO_RAGE"
            || enemyId == "Enemy_REGION_COMMANDER" || enemyId == "Enemy_REGION_KAMIKAZE"
            || enemyId == "Enemy_REGION_CANNON")
        {
            // The list count is appended, so a second kill with the same signature when one entry
            // exists is stored as "...@1" and not dropped.
            _defeatedEnemies.Add(sig + "@" + _defeatedEnemies.Count);
        }
        else if (!_defeatedEnemies.Contains(sig))
        {
            // Other enemies are kept once per signature.
            _defeatedEnemies.Add(sig);
        }
    }

    static void FinishSettle(Action<List<BattleClientDropDto>> first, List<BattleClientDropDto> drops)
    {
        _settleInFlight = false;
        if (first != null)
        {
            first(drops);
        }
        if (_settleWaiters.Count == 0)
        {
            return;
        }
        // Waiters are copied and the list cleared before running, so a waiter that calls
        // FetchDrops again starts a fresh list. An exception in one waiter is logged and the rest
        // still run.
        Action<List<BattleClientDropDto>>[] waiters = _settleWaiters.ToArray();
        _settleWaiters.Clear();
        foreach (Action<List<BattleClientDropDto>> w in waiters)
        {
            try
            {
                if (w != null)
                {
                    w(drops);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ServerDrop] waiter failed: " + e.Message);
            }
        }
    }

    static void ApplyToBattleParam(List<BattleClientDropDto> drops)
    {
        if (drops == null || drops.Count == 0)
        {
            return;
        }
        if (BattleParam.getItems == null)
        {
            BattleParam.getItems = new Dictionary<string, BattleParamGetItem>();
        }
        foreach (BattleClientDropDto d in drops)
        {
            // Skips instance ids already applied or granted for this battle.
            if (!MarkGranted(d))
            {
                continue;
            }
            ItemInstance ii = BuildItem(d);
            if (ii == null)
            {
                continue;
            }
            // Keyed by "SERVER:" plus instance id so server drops cannot collide with local item
            // keys; a drop without an instance id gets its own numbered key.
            BattleParam.getItems["SERVER:" + (string.IsNullOrEmpty(d.instanceId) ? "#" + BattleParam.getItems.Count : d.instanceId)] = new BattleParamGetItem(
                ii.num, ii.affixStar > 0, 0, ii.affixStar) { instanceId = ii.instanceId, dropToken = ii.dropToken, item = ii };
        }
    }

    static bool MarkGranted(BattleClientDropDto dto)
    {
        if (dto == null || string.IsNullOrEmpty(dto.instanceId))
        {
            // Drops without an instance id cannot be checked, so they always count as new.
            return true;
        }
        return _grantedInstanceIds.Add(dto.instanceId);
    }

    static string BuildDropText(List<BattleClientDropDto> drops)
    {
        if (drops == null || drops.Count == 0)
        {
            return "";
        }
        List<string> parts = new List<string>();
        foreach (BattleClientDropDto d in drops)
        {
            // Null entries, empty ids and counts of 0 or less are left out, e.g. (A,2),(B,0) gives
            // "A,2".
            if (d == null || string.IsNullOrEmpty(d.itemId) || d.num <= 0)
            {
                continue;
            }
            parts.Add(d.itemId + "," + d.num);
        }
        return string.Join("|", parts.ToArray());
    }

    static ItemInstance BuildItem(BattleClientDropDto dto)
    {
        if (dto == null || string.IsNullOrEmpty(dto.itemId))
        {
            return null;
        }
        ItemData data;
        // Unknown item ids are logged and skipped instead of granted.
        if (!DataUtil.itemDataDic.TryGetValue(dto.itemId, out data) || data == null)
        {
            Debug.LogWarning("[ServerDrop] unknown item " + dto.itemId);
            return null;
        }
        // The count is raised to at least 1, so a drop with num 0 still yields one item.
        ItemInstance ii = new ItemInstance(dto.itemId, Mathf.Max(1, dto.num), false, 0, 0);
        ii.instanceId = dto.instanceId;
        ii.dropToken = dto.dropToken;
        // Affix id and star are copied only when star is above 0.
        if (dto.star > 0)
        {
            ii.affixId = dto.affixId;
            ii.affixStar = dto.star;
        }
        return ii;
    }
}
