/*
 * Sends scene movement over UDP when a zone link is alive. Start replaces the socket, resets the
 * timers and sends a hello with the resume token, then starts a receive loop bound to that socket.
 * Any datagram received refreshes _lastRecvAt. TrySendMove uses UDP only if something arrived
 * within LiveSec; otherwise it re-sends a throttled hello and returns false so the caller falls
 * back to TCP. All shared state is guarded by _lock because the receive loop runs concurrently
 * with callers.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace HunterNet
{
    /// <summary>
    /// 同屏移动的 UDP 实时通道：连分区的 UDP 端口，带续连凭证打招呼；最近收到过分区的回包才算通道活着。
    /// 通道不通时 TrySendMove 返回 false，移动改走 TCP（SceneMoveReq）。
    /// </summary>
    public static class RealtimeUdpClient
    {
        /// <summary>超过这么久没收到分区的包，通道算断。</summary>
        const double LiveSec = 5.0;
        /// <summary>通道不通时，招呼最多每秒重发一次。</summary>
        const double HelloIntervalSec = 1.0;

        static readonly object _lock = new object();
        /// <summary>
        /// A monotonic clock, so liveness and hello throttling are unaffected by wall-clock
        /// changes.
        /// </summary>
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        static UdpClient _udp;
        static string _token;
        /// <summary>
        /// MinValue makes "now minus last" huge, so a fresh channel counts as dead until a reply
        /// arrives, and the first hello is never throttled.
        /// </summary>
        static double _lastRecvAt = double.MinValue;
        static double _lastHelloAt = double.MinValue;

        /// <summary>（重新）开启通道：关掉旧套接字；没有 UDP 端口时只关不开。</summary>
        public static void Start(string host, int port, string resumeToken)
        {
            lock (_lock)
            {
                if (_udp != null)
                {
                    // Disposing the old socket makes its receive loop hit ObjectDisposedException
                    // and exit.
                    try { _udp.Dispose(); } catch { }
                    _udp = null;
                }
                _lastRecvAt = double.MinValue;
                _lastHelloAt = double.MinValue;
                _token = resumeToken;
                // With no port, _udp stays null, so every TrySendMove returns false and movement
                // stays on TCP.
                if (string.IsNullOrEmpty(host) || port <= 0)
                {
                    UnityEngine.Debug.Log("[UDP] 分区没有 UDP 端口，同屏移动走 TCP");
                    return;
                }
                UdpClient udp;
                try
                {
                    udp = new UdpClient();
                    udp.Connect(host, port);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[UDP] 打开实时通道失败 " + host + ":" + port + "：" + e.Message);
                    return;
                }
                _udp = udp;
                SendHello();
                // The loop is given this specific socket, so it can notice when Start has replaced
                // it.
                _ = ReceiveLoopAsync(udp);
            }
        }

        /// <summary>通道活着时用 UDP 发一次移动并返回 true；否则（顺便重发招呼）返回 false，由调用方走 TCP。</summary>
        public static bool TrySendMove(int seq, float ts, float x, float y, string unitId, string dir)
        {
            lock (_lock)
            {
                if (_udp == null) return false;
                // Example: now 12.0 s, last receive 6.5 s, so 5.5 > 5.0. The channel is treated as
                // dead: a hello is attempted and false is returned.
                if (_clock.Elapsed.TotalSeconds - _lastRecvAt > LiveSec)
                {
                    SendHello();
                    return false;
                }
                // A send exception also returns false, so the caller falls back to TCP for this
                // move.
                return Send(new { op = NetMsgId.SceneMoveReq, token = _token, seq = seq, ts = ts, x = x, y = y, unitId = unitId, dir = dir });
            }
        }

        // 调用方持有 _lock
        static void SendHello()
        {
            double now = _clock.Elapsed.TotalSeconds;
            // Example: a hello at 3.2 s and a call at 3.7 s differ by 0.5 < 1.0, so nothing is
            // sent.
            if (now - _lastHelloAt < HelloIntervalSec) return;
            _lastHelloAt = now;
            Send(new { op = 0, token = _token });
        }

        static bool Send(object payload)
        {
            try
            {
                // The payload is serialized as JSON and sent as one UTF-8 datagram.
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
                _udp.Send(body, body.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static async Task ReceiveLoopAsync(UdpClient udp)
        {
            while (true)
            {
                try
                {
                    // The content is ignored; any datagram proves the zone is reachable.
                    await udp.ReceiveAsync();
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException)
                {
                    // 端口不可达等一次性错误：通道仍未活，继续收
                    lock (_lock) { if (_udp != udp) return; }
                    continue;
                }
                lock (_lock)
                {
                    // A loop whose socket has been replaced stops without touching the new
                    // channel's timestamp.
                    if (_udp != udp) return;
                    _lastRecvAt = _clock.Elapsed.TotalSeconds;
                }
            }
        }
    }
}
