/*
 * Keeps the player's save in step with the server. PullAsync loads the cloud save after login, and
 * pushes are coalesced through TryAutoPushAsync, which MarkDirtyAndPushSoon, the checkpoint
 * methods and the deferred-battle flush may each start. Shared static fields hold a dirty flag
 * with a revision counter bumped on every change, an immediate-checkpoint revision that bypasses
 * throttling, a single in-flight flag, and a session generation that ResetSessionState bumps so
 * replies from an earlier login are dropped. Compressed uploads are enabled only after a PullAsync
 * reply confirms them. FlushBeforeQuitSync sends the same upload while blocking the calling
 * thread, for the quit path.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace HunterNet
{
    /// <summary>
    /// 云端存档管理。
    /// 上行（Push）：把完整存档 JSON + gold/level 送云端。
    /// 下行（Pull）：登录后拉云档，由调用方决定是否用它替换本地存档。
    ///
    /// 序列化说明：
    ///   - 用 Newtonsoft.Json。
    ///   - 双向用同一个默认配置。
    /// </summary>
    public static class CloudSaveManager
    {
        // ===== 自动上行增量发送 =====
        // 存档变化时标脏，并被这里合并推到云端。
        #region 增量上行

        private static bool   _dirty;
        /// <summary>
        /// Set when an auto-push was skipped because combat was active; TryFlushDeferredCombatSave
        /// clears it and sends the save once combat ends.
        /// </summary>
        private static bool   _deferredForBattle;
        /// <summary>
        /// Set by the pause-menu checkpoint so DeferCombatAutosave returns false and the push goes
        /// through even in battle; cleared as soon as a push starts.
        /// </summary>
        private static bool   _pauseCheckpointPending;
        private static bool   _pushing;
        /// <summary>
        /// Incremented on every MarkDirtyAndPushSoon; a push records the value it serialized and,
        /// on success, clears _dirty only if no newer change arrived during the request.
        /// </summary>
        private static long   _dirtyRevision;
        /// <summary>
        /// Nonzero means a checkpoint was requested for changes up to that revision; it lets a push
        /// skip the minimum interval and the rejection stop, and lets the finally block chain
        /// another push.
        /// </summary>
        private static long   _immediateRevision;
        /// <summary>
        /// Bumped by ResetSessionState; each request captures it beforehand and compares it
        /// afterwards, so a reply from a previous login cannot change state.
        /// </summary>
        private static int    _sessionGeneration;
        /// <summary>
        /// Generation of the push that set _pushing; the finally block releases _pushing only when
        /// this matches the push that is finishing.
        /// </summary>
        private static int    _pushingGeneration;
        /// <summary>
        /// Set only by an explicit rejection code; it stops timed auto-pushes (checkpoints still
        /// go) and hides pending changes from LocalHasUnsyncedChanges.
        /// </summary>
        private static bool   _lastPushRejected;
        private static bool   _serverZipOk;       // 服务端支持压缩 ⇒ 才发压缩包（老服返 msg=unknown type 会误判成功！）
        private static DateTime _lastPushUtc = DateTime.MinValue;
        private const double MinPushIntervalSec = 15;   // 自动间隔
        private const double AutoPushIdleSec = 45;      // 战斗后定时补发

        /// <summary>
        /// Compact output that still writes null and default values, so every field appears in the
        /// uploaded JSON.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Include,
            DefaultValueHandling = DefaultValueHandling.Include, 
        };

        /// <summary>
        /// Pending local changes are not reported after an explicit server rejection, even though
        /// _dirty stays set.
        /// </summary>
        public static bool LocalHasUnsyncedChanges => _dirty && !_lastPushRejected;

        /// <summary>
        /// Bumping the generation first makes any pull or push still awaiting a reply see a
        /// different session and leave state alone; compression support is forgotten until the next
        /// pull reports it.
        /// </summary>
        public static void ResetSessionState()
        {
            _sessionGeneration++;
            _dirty = false;
            _dirtyRevision = 0;
            _pauseCheckpointPending = false;
            _deferredForBattle = false;
            _immediateRevision = 0;
            _lastPushRejected = false;
            _lastPushUtc = DateTime.MinValue;
            _serverZipOk = false;
        }

        /// <summary>把当前 SavePlayer 序列化成 JSON 字符串（不带压缩）。</summary>
        public static string SerializeSave(SavePlayer sp)
        {
            ItemInstanceIdNormalizer.RepairDuplicateInstanceIds(sp);
            return JsonConvert.SerializeObject(sp, Settings);
        }

        /// <summary>反序列化。JSON 损坏 / 类型不符时抛出异常，由调用方处理。</summary>
        public static SavePlayer DeserializeSave(string json)
        {
            SavePlayer sp = JsonConvert.DeserializeObject<SavePlayer>(json, Settings);
            ItemInstanceIdNormalizer.Apply(sp);
            return sp;
        }

        /// <summary>
        /// 组队快照专用：只把同场战斗要用的子集（角色、战车、包裹）塞进 teamSave，不传整包。
        /// </summary>
        public static string SerializeTeamSnapshot(SavePlayer sp)
        {
            // A null save yields an empty JSON object rather than the literal null.
            if (sp == null) return "{}";
            // The subset holds references to the save's own lists and dictionaries; nothing is
            // copied before serializing.
            var subset = new TeamSnapshotSubset
            {
                actors = sp.actors,
                tanks = sp.tanks,
                items = sp.items,
                nameDic = sp.nameDic,
                actorSkinDic = sp.actorSkinDic
            };
            return JsonConvert.SerializeObject(subset, Settings);
        }

        /// <summary>只暴露同场战斗需要的字段（节省流量 + 避免外部依赖私有字段顺序）。</summary>
        public class TeamSnapshotSubset
        {
            public System.Collections.Generic.List<ActorStat> actors;
            public System.Collections.Generic.List<TankStat> tanks;
            public System.Collections.Generic.List<ItemInstance> items;
            public System.Collections.Generic.Dictionary<string, string> nameDic;
            public System.Collections.Generic.Dictionary<string, string> actorSkinDic;
        }

        /// <summary>拉取云档的结果。</summary>
        public class PullResult
        {
            /// <summary>
            /// Ok with Exists false means a confirmed new account; Ok false means failure, with the
            /// reason in Message.
            /// </summary>
            public bool Ok;
            public bool Exists;
            public SavePlayer SavePlayer;
            public string Message;
        }

        // ============= 新接口：Pull / Push =============
        /// <summary>
        /// 从云端拉取存档（返回 exists/data/zip）。
        /// 不存在表示新账号；这时 SavePlayer 保持 null，由 UI 层决定进入“取名/欢迎页”。
        /// zip=1 时 data 为 SaveCodec 压缩包，先解压再反序列化。
        /// </summary>
        public static async Task<PullResult> PullAsync()
        {
            NetManager mgr = NetManager.Instance;
            if (mgr == null || !mgr.Connected)
                return new PullResult { Ok = false, Message = "未连接服务器" };

            // Captured before the await so the reply can be checked against the session that sent
            // the request.
            int generation = _sessionGeneration;
            long accountId = NetSession.AccountId;
            int serverId = NetSession.ServerId;
            // Cleared before the request so a failed or stale pull leaves later uploads
            // uncompressed.
            _serverZipOk = false;

            // zip=1：声明“能收压缩包”。必须带这个标志——老服不认识就会忽略它继续发 JSON，安全兼容。
            NetMsg msg;
            try { msg = await mgr.RequestAsync(8, new LoadArchiveReq { zip = 1 }, NetManager.DefaultTimeoutMs); }
            catch (Exception e) { return new PullResult { Ok = false, Message = "拉取异常：" + e.Message }; }
            // A reply belonging to a previous session is dropped without touching any state.
            if (!IsCurrentSession(generation, mgr, accountId, serverId))
                return new PullResult { Ok = false, Message = "登录会话已变化，请重新同步存档" };

            // ★ 关键：必须先看 code！老 ServerMgr 把“未知协议”回成 code=1 + text("unknown type")，
            //   旧逻辑只看 exists 就会把它误当成“新号”，直接进取名界面、跳过云档拉取。
            if (msg.code != 0)
            {
                UnityEngine.Debug.Log($"[Cloud] Pull 失败 code={msg.code} msg={msg.msg}");
                return new PullResult { Ok = false, Message = msg.msg };
            }
            // The envelope is parsed with Unity's JsonUtility; only the save inside it uses the
            // Newtonsoft settings.
            var resp = UnityEngine.JsonUtility.FromJson<LoadArchiveResult>(msg.data);
            if (resp == null) return new PullResult { Ok = false, Message = "服务器返回数据异常" };

            // Only a successful, current pull can set this; every upload until then sends plain
            // JSON.
            _serverZipOk = resp.zip == 1;   // 服务端会解压吗？没确认前一律发明文
            // An empty data string is treated as a new account even when exists is true.
            if (!resp.exists || string.IsNullOrEmpty(resp.data))
            {
                UnityEngine.Debug.Log("[Cloud] Pull OK: 无云存档（新账号，进入取名流程）");
                return new PullResult { Ok = true, Exists = false }; // 新号：只有明确 exists=false 才算
            }

            string json = resp.data;
            if (resp.zip == 1)
            {
                // A decompression failure returns Ok false, so the caller cannot mistake the
                // account for a new one.
                if (!SaveCodec.TryDecompress(resp.data, out string plain, out string err))
                    return new PullResult { Ok = false, Message = "存档解压失败：" + err };
                json = plain;
            }

            try
            {
                SavePlayer sp = DeserializeSave(json);
                return new PullResult { Ok = true, Exists = true, SavePlayer = sp };
            }
            catch (Exception e)
            {
                // 可能是不同 app 版本的字段不兼容；不要 crash，让 UI 决定要不要清档重来
                return new PullResult { Ok = false, Message = "存档解析失败（可能版本不符）：" + e.Message };
            }
        }

        /// <summary>
        /// 标脏并合并推存档。
        /// 保留为兼容入口；真实逻辑仍然走合并节流队列，避免频繁触发压爆服务器。
        /// </summary>
        public static void MarkDirtyAndPushSoon()
        {
            // The revision is bumped even while a push is awaiting its reply; that push then sees
            // a newer revision on success and leaves _dirty set.
            _dirty = true;
            _dirtyRevision++;
            // Throttling may make this return without sending; the change then stays dirty until a
            // later trigger sends it.
            _ = TryAutoPushAsync();
        }

        /// <summary>立即合并上传当前增量，不等待最小上报间隔。</summary>
        public static void PushCheckpointNow()
        {
            PushCheckpoint(false);
        }

        /// <summary>暂停菜单退出游戏按钮；立即合并上传，战斗中也不延后。</summary>
        public static void PushCheckpointOnPause()
        {
            PushCheckpoint(true);
        }

        /// <summary>
        /// Pins _immediateRevision to the current revision so TryAutoPushAsync ignores the minimum
        /// interval and the rejection stop; with pausing set, the combat deferral is bypassed as
        /// well. Offline or clean saves send nothing.
        /// </summary>
        private static void PushCheckpoint(bool pausing)
        {
            if (!SaveManager.OnlineMode || !_dirty) return;
            _immediateRevision = _dirtyRevision;
            if (pausing) _pauseCheckpointPending = true;
            _ = TryAutoPushAsync();
        }

        /// <summary>
        /// 只有服务端明确说“存档不合法/版本过旧”时，才停止自动合并推送。
        /// 网络超时、临时无连接或服务端短暂异常不能永久禁用存档保护。
        /// </summary>
        internal static bool IsExplicitSaveRejection(int code)
        {
            return code == 1301 || code == 1102;
        }

        /// <summary>
        /// A pending pause checkpoint always wins; otherwise the push is deferred while the hotfix
        /// layer reports a battle or the game manager's battle scene is busy.
        /// </summary>
        internal static bool DeferCombatAutosave()
        {
            if (_pauseCheckpointPending)
                return false;
            if (HotfixBridge.IsInBattle())
                return true;
            GameManager gm = GameManager.GetInstance();
            return gm != null && gm.BattleSceneBusy();
        }

        internal static void TryFlushDeferredCombatSave()
        {
            // Returns with the flag still set while anything blocks, so a later call can retry.
            if (!_deferredForBattle || _pushing || !SaveManager.OnlineMode ||
                NetSession.ServerId <= 0 || DeferCombatAutosave())
                return;
            // The flag is cleared before the dirty check, so a deferral whose changes were already
            // synced simply ends.
            _deferredForBattle = false;
            if (!_dirty)
                return;
            // Treated as a checkpoint so the minimum interval does not delay the save once battle
            // ends.
            _immediateRevision = _dirtyRevision;
            _ = TryAutoPushAsync();
        }

        /// <summary>
        /// 退出游戏前的「同步阻塞」上传。
        ///
        /// 为什么需要它：退出后主循环不再驱动异步上行，
        /// 若最后一次增量没送出去，本次会话的进度就随玩家关掉游戏而丢失。
        ///
        /// 做法：直接调 SaveCodec + NetManager.RequestAsync，
        /// Task.Wait(timeoutMs) 同步阻塞：
        ///   - 网络快 ⇒ 很快回来
        ///   - 网络慢 ⇒ 最多阻塞 timeoutMs 毫秒
        ///
        /// 设计约束：
        ///   1. 任何异常都吞掉并打日志；这是退出路径。
        ///   2. 不能用 async/await：调用方不是 async。
        ///   3. 只上传，不拉云——退出时再拉只会白等一次往返。
        /// </summary>
        public static void FlushBeforeQuitSync(int timeoutMs = 2500)
        {
            if (!SaveManager.OnlineMode) return;
            try
            {
                SavePlayer sp = SaveManager.GetSavePlayer();
                if (sp == null) return;
                // 本地没有待同步增量 ⇒ 不发请求（省流量、也省一次可能卡住退出的等待）
                if (!_dirty) return;

                // Same preparation as the auto path, so the quit upload carries the level-cap
                // correction and the current scene position.
                RuntimeTuning.ClampSaveToMaxLevel(sp);
                PositionSync.Apply(sp);   // 退出前把场景位置也写进去

                NetManager mgr = NetManager.Instance;
                // 没连上 / 没选服 / 存档不属于当前账号（顶号后重新登录还没进档）就直接返回，不阻塞退出。
                if (mgr == null || !mgr.Connected || NetSession.ServerId <= 0 || !SaveManager.SaveBelongsToCurrentAccount()) return;
                // Captured before sending so the reply can be matched to this session after the
                // wait.
                int generation = _sessionGeneration;
                long accountId = NetSession.AccountId;
                int serverId = NetSession.ServerId;

                string json = SerializeSave(sp);
                int gold = sp.gold;
                // The first actor's level is reported; 0 when there are no actors.
                int level = sp.actors != null && sp.actors.Count > 0 ? sp.actors[0].level : 0;

                // 压缩包用于请求体，签名仍按明文计算。
                string arcData = json;
                int arcZip = 0;
                if (_serverZipOk)
                {
                    string zipped = SaveCodec.Compress(json);
                    if (zipped != null) { arcData = zipped; arcZip = 1; }
                }

                // 主线程要阻塞等回包：等待期间回包回调不投递主线程，改在收包线程直接完成。
                mgr.Client.MainThreadBlocked = true;
                var task = mgr.RequestAsync(7, new SaveArchiveReq
                {
                    data = arcData,
                    gold = gold,
                    level = level,
                    sign = SaveSigner.Sign(json),
                    zip = arcZip,
                    accountId = accountId
                }, timeoutMs);
                if (task == null) return;

                // 同步阻塞退出线程；超时则放弃，不改本地状态。
                bool replied = task.Wait(timeoutMs);
                mgr.Client.MainThreadBlocked = false;
                if (!replied)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[CloudSave] 退出前同步上传超时（{timeoutMs}ms）" +
                        "⇒ 本次退出可能丢掉最后一次增量（邮件金币以服务端云档为准）");
                    return;
                }
                // Even a completed reply is ignored if the session changed during the wait.
                if (!IsCurrentSession(generation, mgr, accountId, serverId))
                {
                    UnityEngine.Debug.LogWarning("[CloudSave] 退出前同步上传：会话已变化 ⇒ 不改本地状态");
                    return;
                }

                NetMsg resp = null;
                // Result rethrows a faulted task's exception; swallowing it leaves resp null, and
                // the failure branch logs "no reply".
                try { resp = task.Result; } catch { }
                if (resp != null && resp.code == 0)
                {
                    // Clears _dirty outright, without the revision comparison the auto path uses.
                    _dirty = false;
                    _lastPushUtc = DateTime.UtcNow;
                    _lastPushRejected = false;
                    UnityEngine.Debug.Log($"[CloudSave] 退出前已把存档同步落库（金币={gold}）");
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        $"[CloudSave] 退出前同步上传失败：{(resp == null ? "无回包" : resp.code + " " + resp.msg)}");
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[CloudSave] 退出前同步上传异常（不影响退出）：{e.Message}");
            }
        }

        /// <summary>请求发出时的会话（会话代数 / 连接 / 账号 / 服）是否仍是当前会话。</summary>
        private static bool IsCurrentSession(int generation, NetManager mgr, long accountId, int serverId)
        {
            // All four must match; a push started on one server is discarded if the player has
            // since switched servers, even when the generation is unchanged.
            return generation == _sessionGeneration &&
                mgr == NetManager.Instance &&
                accountId == NetSession.AccountId &&
                serverId == NetSession.ServerId;
        }

        /// <summary>
        /// 自动合并上行存档。
        /// 幂等 + 不污染 UI：失败只 log，不弹窗。
        /// </summary>
        public static async Task TryAutoPushAsync()
        {
            // Only one push runs at a time; a call made during a push returns here, and that
            // push's finally block decides whether to chain another.
            if (_pushing) return;
            NetManager mgr = NetManager.Instance;
            if (!SaveManager.OnlineMode)
                _dirty = false;
            if (!SaveManager.OnlineMode)
            {
                _immediateRevision = 0;
                return;
            }
            // Returns with _dirty untouched, so the change is sent once connected and owning the
            // save.
            if (NetSession.ServerId <= 0 || mgr == null || !mgr.Connected || !SaveManager.SaveBelongsToCurrentAccount())
                return;
            if (DeferCombatAutosave())
            {
                // 战斗中不上行；战斗/退场后再补传。
                _deferredForBattle = true;
                return;
            }
            double sinceLastPush = (DateTime.UtcNow - _lastPushUtc).TotalSeconds;
            // A clean save is still sent once more than 45 s have passed since the last push.
            // Since _lastPushUtc starts at DateTime.MinValue, the first call after a reset always
            // gets past this check.
            if (!_dirty && sinceLastPush <= AutoPushIdleSec)
                return;
            // 服务端明确拒收后停止自动合并推送；检查点照推。
            if (_lastPushRejected && _immediateRevision == 0)
                return;
            // 立即检查点不等待最小上报间隔。
            if (sinceLastPush < MinPushIntervalSec && _immediateRevision == 0)
                return;

            SavePlayer sp = SaveManager.GetSavePlayer();
            if (sp == null) return;

            // ★ 先把运行时字段折回档案，再序列化上行：等级上限修正与场景位置。
            RuntimeTuning.ClampSaveToMaxLevel(sp);
            PositionSync.Apply(sp);

            int generation = _sessionGeneration;
            long accountId = NetSession.AccountId;
            int serverId = NetSession.ServerId;
            // Snapshot of the revision being serialized, compared on success to detect changes
            // made during the await.
            long revision = _dirtyRevision;
            // Cleared because this push covers the checkpoint; a checkpoint requested during the
            // await sets it again.
            _immediateRevision = 0;
            _pauseCheckpointPending = false;
            _pushing = true;
            _pushingGeneration = generation;
            try
            {
                string json;
                try { json = SerializeSave(sp); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"[CloudSave] 存档序列化失败：{e.Message}");
                    _dirty = true;   // 明确本轮没有请求，下一次继续重试
                    return;
                }

                int gold = sp.gold;
                int level = sp.actors != null && sp.actors.Count > 0 ? sp.actors[0].level : 0;

                // 流量优化：压缩存档数据
                string arcData = json;
                int arcZip = 0;
                if (_serverZipOk)   // 只在服务端“确认支持”压缩包后才发
                {
                    string zipped = SaveCodec.Compress(json);
                    if (zipped != null)
                    {
                        arcData = zipped;
                        arcZip = 1;
                        UnityEngine.Debug.Log($"[CloudSave] 上行已压缩：{System.Text.Encoding.UTF8.GetByteCount(json)} → {zipped.Length} 字节");
                    }
                }

                NetMsg msg;
                try
                {
                    msg = await mgr.RequestAsync(7, new SaveArchiveReq
                    {
                        data = arcData,
                        gold = gold,
                        level = level,
                        sign = SaveSigner.Sign(json),
                        zip = arcZip,
                        accountId = accountId
                    }, NetManager.DefaultTimeoutMs);
                }
                catch (Exception e)
                {
                    // 异常 ⇒ 结果未知。不 _dirty=false，留给下一轮继续重试。
                    if (IsCurrentSession(generation, mgr, accountId, serverId))
                    {
                        UnityEngine.Debug.LogWarning($"[CloudSave] 上传异常：{e.Message}");
                    }
                    return;
                }
                // A stale reply is dropped; the finally block still runs and may start a push for
                // the new session.
                if (!IsCurrentSession(generation, mgr, accountId, serverId))
                    return;

                if (msg.code == 0)
                {
                    // Example: revision 5 is captured and the player changes the save twice during
                    // the await, so _dirtyRevision is 7, _dirty stays true, and a later trigger
                    // sends again.
                    _dirty = revision != _dirtyRevision;
                    // A checkpoint requested during the await at the same revision is satisfied by
                    // this push; a newer one remains pending.
                    if (_immediateRevision <= revision)
                        _immediateRevision = 0;
                    _lastPushUtc = DateTime.UtcNow;
                    _lastPushRejected = false;
                    // 按服务端回包调整本地装备 ID。
                    EquipmentIdAdopter.Apply(msg.data);
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[CloudSave] 上传失败：{msg.msg}");
                    // Any other nonzero code clears the stop, so auto-pushes keep retrying.
                    _lastPushRejected = IsExplicitSaveRejection(msg.code);
                }
            }
            finally
            {
                // Releases _pushing only when it still belongs to this push's generation.
                bool wasCurrentPush = _pushing && generation == _pushingGeneration;
                if (wasCurrentPush)
                {
                    _pushing = false;
                    // The checkpoint is cleared only for the current session, so a stale push
                    // cannot cancel one requested after a reset.
                    if (generation == _sessionGeneration && _immediateRevision <= revision)
                        _immediateRevision = 0;
                    // 失败不 _dirty=false ⇒ “还有 _dirty，触发下一轮”。
                    if (_dirty && (_immediateRevision > 0 || generation != _sessionGeneration))
                        _ = TryAutoPushAsync();
                }
            }
        }

        #endregion
    }
}
