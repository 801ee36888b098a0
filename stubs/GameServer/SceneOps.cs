// Stand-in for the game server's same-screen relay: enter (op 12) answers the players already on
// that map and pushes an upsert to them; move (13) and state (14) are pushed to the others on the
// same map; a logout or a dropped link pushes "left" at once and the removal after LeaveGraceMs
// (unless the account has entered again). Pushes are op 9003 {action, player}:
// 1 upsert, 2 move, 3 state, 4 remove, 5 left.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GameServer
{
    public class FollowerDto
    {
        public string unitId;
        public string vehicleId;
        public string skinId;
    }

    public class ScenePlayerDto
    {
        public long accountId;
        public string name;
        public string unitId;
        public float x;
        public float y;
        public string dir;
        public int state;
        public string vehicleId;
        public string skinId;
        public FollowerDto[] followers;
        public int seq;
        public float ts;
    }

    public class SceneOps : IOpModule
    {
        public const int OpEnter = 12;
        public const int OpMove = 13;
        public const int OpState = 14;
        public const int PushScene = 9003;
        public const int Upsert = 1, Move = 2, State = 3, Remove = 4, Left = 5;
        public const int CodeNoMap = 1309, CodeNotEntered = 1310;

        /// <summary>How long a player who left stays on the others' screens marked as left.</summary>
        public static int LeaveGraceMs = 1000;

        private class EnterReq
        {
            public string locId; public float x; public float y; public string dir; public int state;
            public string vehicleId; public string unitId; public FollowerDto[] followers; public string skinId;
        }
        private class MoveReq { public float x; public float y; public string dir; public string unitId; public string skinId; public int seq; public float ts; }
        private class StateReq { public int state; public string vehicleId; public string unitId; public FollowerDto[] followers; public string skinId; }

        private class Entry { public Session Session; public string LocId; public ScenePlayerDto Player; }

        private readonly Dictionary<long, Entry> _entries = new Dictionary<long, Entry>();
        private Server _server;

        public void Register(Server server)
        {
            _server = server;
            server.Register(OpEnter, Enter);
            server.Register(OpMove, MoveOp);
            server.Register(OpState, StateOp);
            server.SessionClosed += Leave;
        }

        private Msg Enter(Session s, Msg req)
        {
            var r = req.Read<EnterReq>();
            if (r == null || string.IsNullOrEmpty(r.locId)) return Msg.Fail(CodeNoMap, "地图不存在");
            if (_entries.TryGetValue(s.AccountId, out var old) && old.LocId != r.locId)
                PushTo(Others(old.LocId, s.AccountId), Remove, old.Player);
            var p = new ScenePlayerDto
            {
                accountId = s.AccountId,
                name = s.Username,
                unitId = string.IsNullOrEmpty(r.unitId) ? "main1" : r.unitId,
                x = r.x, y = r.y, dir = r.dir, state = r.state,
                vehicleId = r.vehicleId, skinId = r.skinId, followers = r.followers
            };
            _entries[s.AccountId] = new Entry { Session = s, LocId = r.locId, Player = p };
            var others = Others(r.locId, s.AccountId);
            PushTo(others, Upsert, p);
            return Msg.Ok(new { players = others.Select(e => e.Player).ToList() });
        }

        private Msg MoveOp(Session s, Msg req)
        {
            var e = Mine(s);
            if (e == null) return Msg.Fail(CodeNotEntered, "尚未进图");
            var r = req.Read<MoveReq>() ?? new MoveReq();
            e.Player.x = r.x;
            e.Player.y = r.y;
            e.Player.dir = r.dir;
            e.Player.skinId = r.skinId;
            e.Player.seq = r.seq;
            e.Player.ts = r.ts;
            PushTo(Others(e.LocId, s.AccountId), Move, e.Player);
            return Msg.Ok();
        }

        private Msg StateOp(Session s, Msg req)
        {
            var e = Mine(s);
            if (e == null) return Msg.Fail(CodeNotEntered, "尚未进图");
            var r = req.Read<StateReq>() ?? new StateReq();
            e.Player.state = r.state;
            e.Player.vehicleId = r.vehicleId;
            e.Player.skinId = r.skinId;
            e.Player.followers = r.followers;
            PushTo(Others(e.LocId, s.AccountId), State, e.Player);
            return Msg.Ok();
        }

        private Entry Mine(Session s)
        {
            return _entries.TryGetValue(s.AccountId, out var e) && e.Session == s ? e : null;
        }

        /// <summary>Logged-in players on locId other than the account.</summary>
        private List<Entry> Others(string locId, long accountId)
        {
            return _entries.Values
                .Where(e => e.LocId == locId && e.Session.AccountId != accountId && e.Session.LoggedIn && !e.Session.Closed)
                .ToList();
        }

        private static void PushTo(IEnumerable<Entry> to, int action, ScenePlayerDto p)
        {
            foreach (var e in to) e.Session.Push(PushScene, new { action = action, player = p });
        }

        // Logout (op 4 then close) and a drop both end here; a newer session of the account is left alone.
        private void Leave(Session s)
        {
            var e = Mine(s);
            if (e == null) return;
            var seen = Others(e.LocId, s.AccountId);
            PushTo(seen, Left, e.Player);
            Task.Delay(LeaveGraceMs).ContinueWith(_ =>
            {
                lock (_server.Sync)
                {
                    if (!_entries.TryGetValue(s.AccountId, out var cur) || cur != e) return;
                    _entries.Remove(s.AccountId);
                    PushTo(seen.Where(o => o.Session.LoggedIn && !o.Session.Closed), Remove, e.Player);
                }
            });
        }
    }
}
