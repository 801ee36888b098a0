/*
 * Exchanges frames made of a 4-byte big-endian body length, one version byte and a JSON NetMsg
 * envelope over TCP. Ordinary requests run one at a time: SendTracked either writes at once or
 * queues the request, and the receive loop matches a reply by op to the single in-flight request,
 * runs its callback, then TrySendNextFromQueue writes the next one, taking the priority queue
 * first. Realtime ops use a separate write queue and per-op callbacks, so they never take the
 * in-flight slot, and ops of 9000 and above go to OnServerPush. Queues and pending fields are
 * guarded by _queueLock, writes by _writeLock, and callbacks reach the caller through RaiseOnMain.
 * When the socket ends, CleanupSocket fails every waiting callback with code -1.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Newtonsoft.Json;

namespace HunterNet
{
    public class NetClient
    {
        /// <summary>
        /// Seconds during which a late reply to a cancelled in-flight request may still be
        /// swallowed; after that it is delivered to whichever request of the same op is pending.
        /// </summary>
        private const double StaleDropWindowSec = 30.0;
        /// <summary>
        /// Captured when the client is constructed; RaiseOnMain posts callbacks to this context,
        /// and if none was current they run inline on the calling thread.
        /// </summary>
        private readonly SynchronizationContext _mainContext = SynchronizationContext.Current;
        private TcpClient _tcp;
        private NetworkStream _stream;
        private CancellationTokenSource _cts;
        private volatile bool _connected;
        /// <summary>
        /// Single-permit semaphore that serialises WriteFrameAsync, so frames from ordinary sends
        /// and from the realtime drainer never interleave their bytes on the stream.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// In-flight request state: the op a reply must match, its callback and its ticket. A null
        /// callback means the slot is free and the next queued request may be written.
        /// </summary>
        private int _pendingOp;
        private Action<NetMsg> _pendingCallback;
        private long _pendingTicket;
        /// <summary>
        /// Last issued ticket. It is pre-incremented, so the first ticket is 1 and 0 can mean no
        /// ticket.
        /// </summary>
        private long _ticketSeq;
        /// <summary>
        /// Op of a cancelled in-flight request whose late reply may still arrive, or 0 when there
        /// is none. _staleOpAt records when it was cancelled; MinValue makes any elapsed-time check
        /// exceed the window.
        /// </summary>
        private int _staleOp;
        private DateTime _staleOpAt = DateTime.MinValue;
        /// <summary>
        /// Guards both request queues, the in-flight fields, the stale marker and all realtime
        /// state.
        /// </summary>
        private readonly object _queueLock = new object();
        /// <summary>
        /// One queued ordinary request; its payload stays unserialised until the request is
        /// actually written.
        /// </summary>
        private class PendingReq { public int Op; public object Payload; public Action<NetMsg> Callback; public long Ticket; }
        private readonly Queue<PendingReq> _pendingQueue = new Queue<PendingReq>();
        private readonly Queue<PendingReq> _priorityQueue = new Queue<PendingReq>();
        private readonly Queue<NetMsg> _realtimeQueue = new Queue<NetMsg>();
        /// <summary>
        /// Holds at most one callback per realtime op: a later SendRealtime with a callback
        /// replaces the earlier one, and the first reply of that op consumes it.
        /// </summary>
        private readonly Dictionary<int, Action<NetMsg>> _realtimeCb = new Dictionary<int, Action<NetMsg>>();
        private static readonly int[] _realtimeOps = { NetMsgId.EnterSceneReq, NetMsgId.SceneMoveReq, NetMsgId.SceneStateReq, NetMsgId.RoomRelayReq, NetMsgId.RoomLeaveReq };
        /// <summary>
        /// True while a DrainRealtimeAsync loop owns the realtime queue; it is set and cleared only
        /// under _queueLock, so at most one drainer runs.
        /// </summary>
        private bool _realtimeWriting;

        /// <summary>
        /// Linear scan of the five realtime ops; the receive loop uses it to route replies that are
        /// not for the in-flight request.
        /// </summary>
        public static bool IsRealtimeOp(int op)
        {
            for (int i = 0; i < _realtimeOps.Length; i++) if (_realtimeOps[i] == op) return true;
            return false;
        }

        public const int ConnectTimeoutMs = 8000;

        /// <summary>
        /// Extra attempts after the first, so ConnectAsync tries up to twice, roughly 8 s + 0.5 s +
        /// 8 s in the worst case.
        /// </summary>
        public const int ConnectRetryCount = 1;

        /// <summary>
        /// Unix milliseconds of the last received server push, shared by all instances. It is
        /// written with Interlocked.Exchange so the 64-bit store is atomic on 32-bit platforms.
        /// </summary>
        public static long LastPushWireUtcMs;

        public bool Connected => _connected;

        /// <summary>是否为主动断开（切角色 / 退出）。</summary>
        public bool IsManualClose => _manualClose;

        /// <summary>
        /// Both events are raised through RaiseOnMain. OnDisconnected fires from the receive loop
        /// only for a live connection that was not closed manually, and also from
        /// AbortDeadConnection.
        /// </summary>
        public event Action<NetMsg> OnServerPush;
        public event Action OnDisconnected;

        /// <summary>
        /// Returns true at once when already connected. Between attempts it waits 500 ms and
        /// rechecks _connected in case an overlapping call has connected meanwhile.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port)
        {
            if (_connected) return true;
            for (int attempt = 0; attempt <= ConnectRetryCount; attempt++)
            {
                if (attempt > 0)
                {
                    UnityEngine.Debug.Log(string.Format(
                        "[Net] 连接 {0}:{1} 重试第 {2} 次 ...", host, port, attempt));
                    await Task.Delay(500);
                    if (_connected) return true;
                }
                if (await TryConnectOnceAsync(host, port)) return true;
            }
            return false;
        }

        private async Task<bool> TryConnectOnceAsync(string host, int port)
        {
            // The stopwatch feeds only the elapsed time shown in the log lines.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string err = "";
            var tcp = new TcpClient { NoDelay = true };
            // The blocking BeginConnect/WaitOne runs on a pool thread, so the caller is not held
            // for up to ConnectTimeoutMs; err is written there and read after the await.
            bool ok = await Task.Run(() =>
            {
                try
                {
                    var ar = tcp.BeginConnect(host, port, null, null);
                    // WaitOne returning false means a timeout; err stays empty and becomes the
                    // timeout message below.
                    if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                        return false;
                    tcp.EndConnect(ar);
                    return true;
                }
                catch (SocketException e)
                {
                    err = string.Format("SocketException {0}({1}) {2}", e.SocketErrorCode, (int)e.SocketErrorCode, e.Message)
                        + "（常见：10061=连接被拒绝 服务器没开/端口不对；10060=超时；10065=主机不可达 网络/防火墙；11001=找不到主机 地址写错）";
                    return false;
                }
                catch (Exception e)
                {
                    err = e.GetType().Name + ": " + e.Message;
                    return false;
                }
            });
            if (!ok)
            {
                if (string.IsNullOrEmpty(err))
                    err = string.Format("超时（{0} ms 内没连上）", ConnectTimeoutMs);
                try { tcp.Close(); } catch { }
                UnityEngine.Debug.LogWarning(string.Format(
                    "[Net] 连接 {0}:{1} 失败（耗时 {2} ms）→ {3}", host, port, sw.ElapsedMilliseconds, err));
                return false;
            }
            // An overlapping call connected meanwhile: its session is kept and this socket closed.
            if (_connected)
            {
                try { tcp.Close(); } catch { }
                return true;
            }
            try
            {
                // Reset for each session: a fresh connection is neither a manual close nor a kick,
                // so a later drop is reported and KickedByServer reflects only this session.
                _manualClose = false;
                KickedByServer = false;
                _tcp = tcp;
                _stream = _tcp.GetStream();
                _cts = new CancellationTokenSource();
                // Set before the receive loop starts, because that loop runs only while _connected
                // is true.
                _connected = true;
                // Not awaited: the loop owns the end of the session and runs CleanupSocket in its
                // finally.
                _ = Task.Run(ReceiveLoopAsync);
                UnityEngine.Debug.Log(string.Format(
                    "[Net] 连接 {0}:{1} 成功（耗时 {2} ms）", host, port, sw.ElapsedMilliseconds));
                return true;
            }
            catch (Exception e)
            {
                err = e.GetType().Name + ": " + e.Message;
                try { tcp.Close(); } catch { }
                // CleanupSocket resets whichever fields were already assigned and fails any
                // waiting callbacks.
                try { CleanupSocket(); } catch { }
                UnityEngine.Debug.LogWarning(string.Format(
                    "[Net] 连接 {0}:{1} 建流失败（耗时 {2} ms）→ {3}", host, port, sw.ElapsedMilliseconds, err));
                return false;
            }
        }

        // ---- 发送 ----
        /// <summary>兼容旧调用：排队请求（非抢占）。</summary>
        public void Send(int op, object payload, Action<NetMsg> onResponse)
        {
            // Always sent as a non-priority request.
            SendTracked(op, payload, onResponse);
        }

        /// <summary>发起请求并返回票据。</summary>
        public long SendTracked(int op, object payload, Action<NetMsg> onResponse)
            => SendTracked(op, payload, onResponse, false);

        /// <summary>
        /// When not connected, the callback still gets a code -1 reply through RaiseOnMain and 0 is
        /// returned, which CancelPending ignores.
        /// </summary>
        public long SendTracked(int op, object payload, Action<NetMsg> onResponse, bool priority)
        {
            if (!_connected)
            {
                RaiseOnMain(() => onResponse?.Invoke(new NetMsg { op = op, code = -1, msg = "未连接服务器" }));
                return 0;
            }

            bool sendNow;
            long ticket;
            lock (_queueLock)
            {
                ++_ticketSeq;
                ticket = _ticketSeq;
                // Sending any other op ends the stale window, so a late reply of the cancelled op
                // can no longer be swallowed.
                if (_staleOp != 0 && _staleOp != op) _staleOp = 0;
                // The request is written at once only when nothing is in flight and both queues
                // are empty; otherwise it queues even if the slot is free, so earlier queued
                // requests keep their order. Priority only picks the queue and never preempts the
                // in-flight request.
                if (_pendingCallback == null && _pendingQueue.Count == 0 && _priorityQueue.Count == 0)
                {
                    _pendingOp = op;
                    _pendingCallback = onResponse;
                    _pendingTicket = ticket;
                    sendNow = true;
                }
                else
                {
                    var req = new PendingReq { Op = op, Payload = payload, Callback = onResponse, Ticket = ticket };
                    if (priority) _priorityQueue.Enqueue(req); else _pendingQueue.Enqueue(req);
                    sendNow = false;
                }
            }

            if (sendNow)
                WriteFrameAsync(BuildMsg(op, payload));
            return ticket;
        }

        /// <summary>取消某票据。
        /// 若它已在飞（服务器已受理）：丢弃回调并把该 op 记为「待作废」窗口，
        ///   待那一帧迟到回包回来时静默吞掉（见 ReceiveLoop），绝不误喂后续请求。
        /// 若仍在排队：直接移除。</summary>
        public bool CancelPending(long ticket, string reason)
        {
            // Example: if ticket 5 is in flight, its callback is dropped, its op is marked stale,
            // the slot is freed and true is returned. If ticket 7 is queued, it is removed and
            // false is returned. An unknown ticket or 0 changes nothing.
            bool cancelledInflight = false;
            bool removedQueued = false;
            lock (_queueLock)
            {
                if (ticket != 0 && _pendingTicket == ticket && _pendingCallback != null)
                {
                    // The marked op lets the receive loop swallow the late reply instead of
                    // handing it to the next request of the same op.
                    _staleOp = _pendingOp;
                    _staleOpAt = DateTime.UtcNow;
                    _pendingCallback = null;
                    _pendingOp = 0;
                    _pendingTicket = 0;
                    cancelledInflight = true;
                }
                else if (ticket != 0)
                {
                    // 按位或：两个队列都要检查
                    removedQueued = RemoveQueuedByTicket(_pendingQueue, ticket)
                        | RemoveQueuedByTicket(_priorityQueue, ticket);
                }
            }
            // 取消后，队列里还有人排队时必须继续发下一条 —— 否则队列会卡住。
            if (cancelledInflight || removedQueued)
                TrySendNextFromQueue();
            // True only for an in-flight cancel; removing a queued request also returns false.
            return cancelledInflight;
        }

        /// <summary>
        /// Rotates the queue once, re-enqueuing every item except the first match, so the remaining
        /// order is unchanged. Example: [3,5,7] with ticket 5 becomes [3,7] and returns true.
        /// </summary>
        private static bool RemoveQueuedByTicket(Queue<PendingReq> queue, long ticket)
        {
            if (queue.Count == 0) return false;
            int count = queue.Count;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                var req = queue.Dequeue();
                if (!found && req.Ticket == ticket) { found = true; continue; }
                queue.Enqueue(req);
            }
            return found;
        }

        /// <summary>
        /// A null payload becomes empty data, a string is sent verbatim as already-serialised data,
        /// and anything else goes through Unity's JsonUtility; the envelope itself is serialised
        /// later in WriteFrameAsync.
        /// </summary>
        private static NetMsg BuildMsg(int op, object payload)
        {
            return new NetMsg
            {
                op = op,
                data = payload == null ? "" : (payload is string s ? s : JsonUtility.ToJson(payload))
            };
        }

        /// <summary>高频请求：走独立队列，不占用当前正式请求的回包。</summary>
        public void SendRealtime(int op, object payload, Action<NetMsg> onResponse = null)
        {
            // Same not-connected handling as SendTracked, but without a ticket.
            if (!_connected)
            {
                RaiseOnMain(() => onResponse?.Invoke(new NetMsg { op = op, code = -1, msg = "未连接服务器" }));
                return;
            }
            if (onResponse != null)
            {
                // A null callback leaves any callback already registered for this op in place.
                lock (_queueLock) { _realtimeCb[op] = onResponse; }
            }
            lock (_queueLock)
            {
                _realtimeQueue.Enqueue(BuildMsg(op, payload));
                // A drainer is already running and will pick this message up, because it stops
                // only after seeing the queue empty under this same lock.
                if (_realtimeWriting) return;
                _realtimeWriting = true;
            }
            _ = DrainRealtimeAsync();
        }

        /// <summary>
        /// Awaits each write in turn, so realtime frames go out in enqueue order. _realtimeWriting
        /// is cleared in the same locked step as the empty check, so no message is left without a
        /// drainer.
        /// </summary>
        private async Task DrainRealtimeAsync()
        {
            while (true)
            {
                NetMsg msg;
                lock (_queueLock)
                {
                    if (_realtimeQueue.Count == 0)
                    {
                        _realtimeWriting = false;
                        break;
                    }
                    msg = _realtimeQueue.Dequeue();
                }
                await WriteFrameAsync(msg);
            }
        }

        /// <summary>
        /// Called after a reply or a cancel frees the slot. The slot is claimed under the lock, so
        /// two callers cannot both write a request, and priority requests are taken before normal
        /// ones.
        /// </summary>
        private void TrySendNextFromQueue()
        {
            PendingReq req = null;
            lock (_queueLock)
            {
                if (_pendingCallback == null && _connected)
                {
                    if (_priorityQueue.Count > 0 || _pendingQueue.Count > 0)
                    {
                        req = _priorityQueue.Count > 0 ? _priorityQueue.Dequeue() : _pendingQueue.Dequeue();
                        _pendingOp = req.Op;
                        _pendingCallback = req.Callback;
                        _pendingTicket = req.Ticket;
                    }
                }
            }
            if (req != null)
            {
                // The write starts through RaiseOnMain, so when called from the receive thread it
                // begins on the captured context.
                RaiseOnMain(() => WriteFrameAsync(BuildMsg(req.Op, req.Payload)));
            }
        }

        /// <summary>
        /// Every flushed callback gets the op of its own request.
        /// </summary>
        private void FlushPendingFail(string reason)
        {
            // Callbacks are collected under the lock and raised after it is released, so no caller
            // code runs while _queueLock is held.
            var list = new System.Collections.Generic.List<PendingReq>();
            lock (_queueLock)
            {
                // The in-flight entry is rebuilt from the slot fields; its ticket is not needed
                // for the failure reply.
                if (_pendingCallback != null) list.Add(new PendingReq { Op = _pendingOp, Callback = _pendingCallback });
                _pendingCallback = null;
                while (_priorityQueue.Count > 0) list.Add(_priorityQueue.Dequeue());
                while (_pendingQueue.Count > 0) list.Add(_pendingQueue.Dequeue());
            }
            foreach (var req in list)
            {
                var cb = req.Callback;
                // Copied on each iteration so every posted lambda captures its own callback and
                // op.
                int failedOp = req.Op;
                if (cb != null) RaiseOnMain(() => cb?.Invoke(new NetMsg { op = failedOp, code = -1, msg = reason }));
            }
        }

        // ---- 断开 ----
        public async Task DisconnectAsync()
        {
            // Order matters: marking the close as manual stops the receive loop's finally from
            // raising OnDisconnected, the op-4 frame is written while the stream is still open,
            // and cleanup comes last.
            if (!_connected) return;
            _manualClose = true;
            try
            {
                _cts?.Cancel();
                _cts = null;
                // Errors writing this frame are ignored so that cleanup still runs.
                await WriteFrameAsync(new NetMsg { op = 4 });
            }
            catch { }
            CleanupSocket();
        }

        /// <summary>立即断开（不发 Logout 帧）。切换角色用。</summary>
        public void ForceClose()
        {
            _manualClose = true; // 切角色属主动，不弹提示
            // Same cleanup as DisconnectAsync, but no frame is written.
            CleanupSocket();
        }

        /// <summary>对端已死（服务器进程没了）：立即清理套接字并上抛掉线事件，不发 Logout 帧
        /// （反正发不出去）。</summary>
        public void AbortDeadConnection()
        {
            // Captured before CleanupSocket clears _connected. The receive loop's finally raises
            // OnDisconnected only if it still saw _connected true, so this method raises the event
            // itself.
            bool wasConnected = _connected;
            _manualClose = false;
            CleanupSocket();
            if (wasConnected)
                RaiseOnMain(() => { try { OnDisconnected?.Invoke(); } catch { } });
        }

        /// <summary>Quit 时同步发 Logout 帧（最后一手）。</summary>
        public void SendLogoutSync()
        {
            // Writes the same frame layout synchronously outside the async write path and ignores
            // every error.
            if (!_connected || _stream == null) return;
            try
            {
                var msg = new NetMsg { op = 4 };
                var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(msg));
                // Big-endian body length, not counting the version byte; for example, a 300-byte
                // body gives 00 00 01 2C.
                var lenBuf = new[]
                {
                    (byte)(body.Length >> 24), (byte)(body.Length >> 16),
                    (byte)(body.Length >> 8), (byte)(body.Length)
                };
                _stream.Write(lenBuf, 0, 4);
                _stream.Write(new[] { (byte)1 }, 0, 1);
                _stream.Write(body, 0, body.Length);
                _stream.Flush();
            }
            catch { }
        }

/// <summary>
/// Returns null only for a JSON null; malformed JSON throws, which ends the receive loop. A null
/// msg or data becomes an empty string, so callbacks need no null checks.
/// </summary>
private static NetMsg ParseEnvelope(string json)
        {
            var msg = JsonConvert.DeserializeObject<NetMsg>(json);
            if (msg == null) return null;
            if (msg.msg == null) msg.msg = "";
            if (msg.data == null) msg.data = "";
            return msg;
        }

        // 接收线程
        private async Task ReceiveLoopAsync()
        {
            // Any exception, including a parse failure or a read on a stream disposed by
            // CleanupSocket, ends the loop and runs the finally.
            try
            {
                while (_connected)
                {
                    // 帧：length(4) + ver(1) + json body
                    var lenBuf = new byte[4];
                    if (!await ReadExactlyAsync(lenBuf, 0, 4)) break;
                    // Big-endian decode; a first byte of 0x80 or more gives a negative int, which
                    // the range check rejects.
                    int bodyLen = (lenBuf[0] << 24) | (lenBuf[1] << 16) | (lenBuf[2] << 8) | lenBuf[3];
                    // 帧体长度上限 8 MB
                    if (bodyLen <= 0 || bodyLen > 8 * 1024 * 1024)
                    {
                        // Returning still runs the finally, so the connection is torn down and
                        // OnDisconnected is raised unless the close was manual.
                        UnityEngine.Debug.LogError(
                            "[Net] 帧体超过上限，断开重连：bodyLen=" + bodyLen +
                            "（上限 " + (8 * 1024 * 1024) + "；= 服务端消息过大，或本客户端版本过旧）");
                        return;
                    }

                    // Example: header 00 00 01 00 gives bodyLen 256, so 257 bytes are read and
                    // bytes 1 to 256 are decoded as UTF-8.
                    var body = new byte[bodyLen + 1]; // +1 为 ver 字节
                    if (!await ReadExactlyAsync(body, 0, body.Length)) break;

                    string json = Encoding.UTF8.GetString(body, 1, bodyLen);
                    var msg = ParseEnvelope(json);
                    // A JSON null envelope is skipped without closing the connection.
                    if (msg == null)
                        continue;

                    // Pushes are checked first, so ops of 9000 and above never match the in-flight
                    // request or a realtime callback.
                    if (msg.op >= 9000) // 服务器推送
                    {
                        if (msg.op == NetMsgId.KickPush)
                            KickedByServer = true;
                        // Stamped on the receive thread when the push arrives, before it is
                        // dispatched.
                        System.Threading.Interlocked.Exchange(
                            ref LastPushWireUtcMs, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        RaiseOnMain(() => OnServerPush?.Invoke(msg));
                    }
                    else if (msg.op == _pendingOp)
                    {
                        // Checked before the realtime branch, so a reply whose op matches the
                        // in-flight op goes here even if that op is also realtime. cb may be null
                        // after a flush; the invoke then does nothing, but the next request is
                        // still sent.
                        Action<NetMsg> cb;
                        lock (_queueLock)
                        {
                            // A late reply to a cancelled request with the same op as the new
                            // pending one is swallowed once if it arrives within 30 s. It then
                            // does not feed the newer callback. After 30 s, or after a request
                            // with a different op is sent (which clears _staleOp), or once the late
                            // reply came while nothing of its op was pending (branch below), it is
                            // delivered normally.
                            if (_staleOp == msg.op && _pendingCallback != null)
                            {
                                // Example: an op-12 request is cancelled and a new op-12 request
                                // is sent 2 s later. The first op-12 reply, arriving within 30 s,
                                // is dropped and the marker cleared, and the next op-12 reply
                                // feeds the new callback.
                                if ((DateTime.UtcNow - _staleOpAt).TotalSeconds < StaleDropWindowSec)
                                {
                                    _staleOp = 0;
                                    continue;
                                }
                            }
                            cb = _pendingCallback;
                            _pendingCallback = null;
                            _pendingTicket = 0;
                        }
                        RaiseOnMain(() => cb?.Invoke(msg));
                        // The next queued request is sent only after this reply has claimed and
                        // cleared the slot.
                        TrySendNextFromQueue();
                    }
                    else if (IsRealtimeOp(msg.op))
                    {
                        // A reply with no registered callback is dropped; a registered callback is
                        // removed and run once.
                        Action<NetMsg> rcb = null;
                        lock (_queueLock)
                        {
                            if (_realtimeCb.TryGetValue(msg.op, out rcb))
                                _realtimeCb.Remove(msg.op);
                        }
                        if (rcb != null)
                            RaiseOnMain(() => rcb(msg));
                    }
                    else if (msg.op == _staleOp)
                    {
                        // 作废请求的迟到回包在没有同 op 请求在飞时到达：丢掉它并结束作废窗口，
                        // 否则下一条同 op 请求的真回包会被当成它吞掉。
                        lock (_queueLock) { if (_staleOp == msg.op) _staleOp = 0; }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // Read before CleanupSocket clears it; together with _manualClose, this keeps
                // manual closes and teardowns already done elsewhere from raising OnDisconnected
                // again here.
                bool wasConnected = _connected;
                CleanupSocket();
                if (wasConnected && !_manualClose)
                    RaiseOnMain(() => OnDisconnected?.Invoke());
            }
        }

        private async Task<bool> ReadExactlyAsync(byte[] buf, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                // ReadAsync may return fewer bytes than asked, hence the loop. A return of 0 means
                // the peer closed, and false lets the caller end the receive loop.
                int r = await _stream.ReadAsync(buf, offset + read, count - read);
                if (r <= 0) return false;
                read += r;
            }
            return true;
        }

        private async Task WriteFrameAsync(NetMsg msg)
        {
            // A frame takes three writes, so the lock is held across all of them; a disconnected
            // client drops the frame without error.
            await _writeLock.WaitAsync();
            try
            {
                if (!_connected || _stream == null)
                {
                    return;
                }
                // The envelope is serialised with Newtonsoft here, while BuildMsg has already
                // turned the payload into the data string with JsonUtility.
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg));
                var lenBuf = new[]
                {
                    (byte)(body.Length >> 24), (byte)(body.Length >> 16),
                    (byte)(body.Length >> 8),  (byte)(body.Length)
                };
                await _stream.WriteAsync(lenBuf, 0, 4);
                await _stream.WriteAsync(new[] { (byte)1 }, 0, 1); //  ver
                await _stream.WriteAsync(body, 0, body.Length);
            }
            finally { _writeLock.Release(); }
        }

        // 主动断开（切角色 / 退出）不弹提示
        private volatile bool _manualClose;

        /// <summary>服务器顶号挤下线（push 9001）。</summary>
        internal volatile bool KickedByServer;

        /// <summary>
        /// _connected is cleared first so senders and WriteFrameAsync stop using the stream. Each
        /// dispose is guarded, and every waiting ordinary and realtime callback then gets a code -1
        /// reply.
        /// </summary>
        private void CleanupSocket()
        {
            _connected = false;
            try { _cts?.Cancel(); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _tcp?.Dispose(); } catch { }
            _stream = null;
            _tcp = null;
            FlushPendingFail("连接已断开");
            FlushRealtimeFail("连接已断开");
        }

        private void FlushRealtimeFail(string reason)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Action<NetMsg>>>();
            lock (_queueLock)
            {
                // Unsent realtime frames are discarded without callbacks; only the registered
                // per-op callbacks are told about the failure.
                _realtimeQueue.Clear();
                _realtimeWriting = false;
                foreach (var kv in _realtimeCb) list.Add(kv);
                _realtimeCb.Clear();
            }
            foreach (var kv in list)
            {
                var cb = kv.Value;
                int op = kv.Key;
                if (cb != null) RaiseOnMain(() => cb(new NetMsg { op = op, code = -1, msg = reason }));
            }
        }

        /// <summary>主线程正同步阻塞等回包（退出前上传）：这期间回调直接在收包线程执行。</summary>
        internal volatile bool MainThreadBlocked;

        // event / callback 在 Unity 主线程触发
        private void RaiseOnMain(Action action)
        {
            // Runs inline when no context was captured, when already on it, or while
            // MainThreadBlocked is set; in that last case a Post would wait for the blocked main
            // thread, so the action runs on the receive thread instead.
            if (_mainContext != null && SynchronizationContext.Current != _mainContext && !MainThreadBlocked)
                _mainContext.Post(_ => action(), null);
            else
                action();
        }
    }
}
