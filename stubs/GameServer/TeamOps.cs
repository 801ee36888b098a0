// Stand-in for the game server's team room: join (op 30) puts the account into a room of at most
// two and answers the room's members, and the other member gets a push 9004 {type "join", from};
// relay (31) pushes the frame as sent, with "from" set, to the other member; leave (32) or a
// dropped link pushes {type "leave" / "drop", from} to the one left in the room.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public class TeamOps : IOpModule
    {
        public const int OpJoin = 30, OpRelay = 31, OpLeave = 32, PushTeam = 9004;
        public const int CodeRoomFull = 1401;
        public const int RoomSize = 2;

        private class JoinReq { public string roomId; }

        /// <summary>Room id -> the sessions in it.</summary>
        private readonly Dictionary<string, List<Session>> _rooms = new Dictionary<string, List<Session>>();

        public void Register(Server server)
        {
            server.Register(OpJoin, Join);
            server.Register(OpRelay, Relay);
            server.Register(OpLeave, (s, req) => { Leave(s, "leave"); return null; });
            server.SessionClosed += s => Leave(s, "drop");
        }

        private Msg Join(Session s, Msg req)
        {
            var r = req.Read<JoinReq>();
            if (r == null || string.IsNullOrEmpty(r.roomId)) return Msg.Fail(2, "房间号为空");
            if (RoomOf(s) == r.roomId) return Msg.Ok(new { roomId = r.roomId, members = Members(r.roomId) });
            if (_rooms.TryGetValue(r.roomId, out var room) && room.Count >= RoomSize) return Msg.Fail(CodeRoomFull, "房间已满");
            Leave(s, "leave");
            if (room == null) _rooms[r.roomId] = room = new List<Session>();
            foreach (var o in room) o.Push(PushTeam, new { type = "join", from = s.AccountId });
            room.Add(s);
            return Msg.Ok(new { roomId = r.roomId, members = Members(r.roomId) });
        }

        /// <summary>No reply: the frame goes on to the other member (dropped when there is none).</summary>
        private Msg Relay(Session s, Msg req)
        {
            string id = RoomOf(s);
            if (id == null || string.IsNullOrEmpty(req.data)) return null;
            var frame = JObject.Parse(req.data);
            frame["from"] = s.AccountId;
            foreach (var o in _rooms[id].Where(o => o != s)) o.Push(PushTeam, frame);
            return null;
        }

        private void Leave(Session s, string type)
        {
            string id = RoomOf(s);
            if (id == null) return;
            var room = _rooms[id];
            room.Remove(s);
            foreach (var o in room) o.Push(PushTeam, new { type, from = s.AccountId });
            if (room.Count == 0) _rooms.Remove(id);
        }

        private string RoomOf(Session s)
        {
            return _rooms.FirstOrDefault(p => p.Value.Contains(s)).Key;
        }

        private List<long> Members(string roomId)
        {
            return _rooms[roomId].Select(o => o.AccountId).ToList();
        }
    }
}
