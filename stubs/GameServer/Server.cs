// Stand-in for the game's server: a TCP server on 127.0.0.1 speaking the client's frame
// (4-byte big-endian body length, one version byte, UTF-8 JSON {op, code, msg, data}).
// State is kept in memory. Ops are handled by IOpModule classes in this folder, found by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GameServer
{
    /// <summary>The envelope of every frame. data is the payload's JSON text.</summary>
    public class Msg
    {
        public int op;
        public int code;
        public string msg;
        public string data;

        /// <summary>The payload read as T (default when data is empty).</summary>
        public T Read<T>()
        {
            return string.IsNullOrEmpty(data) ? default(T) : JsonConvert.DeserializeObject<T>(data);
        }

        public static Msg Ok(object payload = null)
        {
            return new Msg { code = 0, msg = "", data = payload == null ? "" : JsonConvert.SerializeObject(payload) };
        }

        public static Msg Fail(int code, string text)
        {
            return new Msg { code = code, msg = text, data = "" };
        }
    }

    /// <summary>Answers one request. Return null to send no reply.</summary>
    public delegate Msg OpHandler(Session from, Msg req);

    /// <summary>A set of op handlers with its own state; one instance per Server.</summary>
    public interface IOpModule
    {
        void Register(Server server);
    }

    /// <summary>One client connection and, after login, its account.</summary>
    public class Session
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();

        public long AccountId;
        public string Username;
        public int ServerId;
        public string Token;
        public string ResumeToken;
        public bool LoggedIn;
        public bool Closed { get; private set; }

        internal Session(TcpClient tcp)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
        }

        /// <summary>Sends a server push (or any frame) to this client.</summary>
        public void Push(int op, object payload)
        {
            var m = Msg.Ok(payload);
            m.op = op;
            Write(m);
        }

        internal void Write(Msg m)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(m));
            var frame = new byte[body.Length + 5];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            frame[4] = 1;
            Buffer.BlockCopy(body, 0, frame, 5, body.Length);
            lock (_writeLock)
            {
                if (Closed) return;
                try { _stream.Write(frame, 0, frame.Length); }
                catch (Exception) { Close(); }
            }
        }

        /// <summary>Ends the link after what was written has gone out (FIN, not reset).</summary>
        public void Close()
        {
            lock (_writeLock)
            {
                if (Closed) return;
                Closed = true;
                try { _tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            }
        }

        internal void Dispose()
        {
            Closed = true;
            try { _tcp.Dispose(); } catch (Exception) { }
        }

        internal async Task<Msg> ReadAsync()
        {
            var head = new byte[4];
            if (!await ReadExactlyAsync(head)) return null;
            int len = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
            if (len <= 0 || len > 8 * 1024 * 1024) return null;
            var body = new byte[len + 1];
            if (!await ReadExactlyAsync(body)) return null;
            return JsonConvert.DeserializeObject<Msg>(Encoding.UTF8.GetString(body, 1, len)) ?? new Msg();
        }

        private async Task<bool> ReadExactlyAsync(byte[] buf)
        {
            int read = 0;
            while (read < buf.Length)
            {
                int r = await _stream.ReadAsync(buf, read, buf.Length - read);
                if (r <= 0) return false;
                read += r;
            }
            return true;
        }
    }

    public class Server
    {
        private readonly Dictionary<int, OpHandler> _handlers = new Dictionary<int, OpHandler>();
        private readonly HashSet<int> _anonymousOps = new HashSet<int>();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly TcpListener _listener;

        /// <summary>Every handler, push and Closed event runs under this lock: module state needs no locks of its own.</summary>
        public readonly object Sync = new object();

        /// <summary>Optional features announced in the login reply (name -> on).</summary>
        public readonly Dictionary<string, bool> Features = new Dictionary<string, bool>();

        /// <summary>UDP port announced in the login reply (0: no UDP).</summary>
        public int UdpPort;

        /// <summary>Raised (under Sync) when a connection ends.</summary>
        public event Action<Session> SessionClosed;

        public int Port { get; private set; }

        public Server(int port = 19000)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            Port = port;
            var modules = typeof(Server).Assembly.GetTypes()
                .Where(t => typeof(IOpModule).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                .OrderBy(t => t.FullName);
            foreach (var t in modules)
                ((IOpModule)Activator.CreateInstance(t)).Register(this);
        }

        /// <summary>Adds the handler of one op. requireLogin: answer 401 before login.</summary>
        public void Register(int op, OpHandler handler, bool requireLogin = true)
        {
            _handlers[op] = handler;
            if (!requireLogin) _anonymousOps.Add(op);
        }

        /// <summary>Logged-in sessions (call under Sync).</summary>
        public List<Session> LoggedIn()
        {
            return _sessions.Where(s => s.LoggedIn && !s.Closed).ToList();
        }

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(AcceptLoopAsync);
        }

        public void Stop()
        {
            try { _listener.Stop(); } catch (Exception) { }
            lock (Sync)
            {
                foreach (var s in _sessions) s.Dispose();
                _sessions.Clear();
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                tcp.NoDelay = true;
                var s = new Session(tcp);
                lock (Sync) _sessions.Add(s);
                _ = Task.Run(() => SessionLoopAsync(s));
            }
        }

        private async Task SessionLoopAsync(Session s)
        {
            try
            {
                while (true)
                {
                    Msg req = await s.ReadAsync();
                    if (req == null) break;
                    lock (Sync)
                    {
                        Msg reply = Handle(s, req);
                        if (reply != null)
                        {
                            reply.op = req.op;
                            s.Write(reply);
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                lock (Sync)
                {
                    _sessions.Remove(s);
                    s.Dispose();
                    SessionClosed?.Invoke(s);
                }
            }
        }

        private Msg Handle(Session s, Msg req)
        {
            if (!_handlers.TryGetValue(req.op, out var handler))
                return Msg.Fail(1, "unknown type " + req.op);
            if (!s.LoggedIn && !_anonymousOps.Contains(req.op))
                return Msg.Fail(401, "未登录");
            try { return handler(s, req); }
            catch (Exception e) { return Msg.Fail(500, "服务器处理失败：" + e.Message); }
        }
    }
}
