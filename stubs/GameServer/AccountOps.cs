// Stand-in for the game server's account ops: login (op 1, this stand-in's own request),
// logout (op 4), and the kick push 9001 to the older connection of an account that logs in again.
using System;
using System.Collections.Generic;

namespace GameServer
{
    public class LoginReq
    {
        public string username;
        public int serverId;
    }

    public class AccountOps : IOpModule
    {
        public const int OpLogin = 1;
        public const int OpLogout = 4;
        public const int PushKick = 9001;

        private readonly Dictionary<string, long> _accountIds = new Dictionary<string, long>();
        private readonly Dictionary<long, Session> _online = new Dictionary<long, Session>();
        private Server _server;

        public void Register(Server server)
        {
            _server = server;
            server.Register(OpLogin, Login, requireLogin: false);
            server.Register(OpLogout, Logout);
            server.SessionClosed += s =>
            {
                if (_online.TryGetValue(s.AccountId, out var cur) && cur == s) _online.Remove(s.AccountId);
            };
        }

        private Msg Login(Session s, Msg req)
        {
            var r = req.Read<LoginReq>();
            string name = r == null || r.username == null ? "" : r.username.Trim();
            if (name.Length == 0) return Msg.Fail(1, "用户名不能为空");
            int serverId = r.serverId > 0 ? r.serverId : 1;
            if (!_accountIds.TryGetValue(name, out long id))
            {
                id = 10001 + _accountIds.Count;
                _accountIds[name] = id;
            }

            // The same account on another connection: that one is told and closed.
            if (_online.TryGetValue(id, out var older) && older != s)
            {
                older.LoggedIn = false;
                older.Push(PushKick, new { reason = "账号在其他设备登录" });
                older.Close();
            }
            if (s.LoggedIn && s.AccountId != id && _online.TryGetValue(s.AccountId, out var prev) && prev == s)
                _online.Remove(s.AccountId);

            s.AccountId = id;
            s.Username = name;
            s.ServerId = serverId;
            s.Token = Guid.NewGuid().ToString("N");
            s.ResumeToken = Guid.NewGuid().ToString("N");
            s.LoggedIn = true;
            _online[id] = s;
            return Msg.Ok(new
            {
                accountId = id,
                serverId = serverId,
                username = name,
                token = s.Token,
                resumeToken = s.ResumeToken,
                zoneHost = "127.0.0.1",
                udpPort = _server.UdpPort,
                features = _server.Features
            });
        }

        /// <summary>No reply: the client closes right after sending it.</summary>
        private Msg Logout(Session s, Msg req)
        {
            if (_online.TryGetValue(s.AccountId, out var cur) && cur == s) _online.Remove(s.AccountId);
            s.LoggedIn = false;
            return null;
        }
    }
}
