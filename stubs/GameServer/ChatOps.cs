// Stand-in for the game server's chat: send (op 9, answered and pushed with 9002 to the other
// clients the channel reaches) and history (op 10, from what was sent).
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public class ChatMessageDto
    {
        public int channel;
        public long senderId;
        public string senderName;
        public string target;
        public string content;
        public long time;
        public int serverId;
    }

    public class ChatOps : IOpModule
    {
        public const int OpChatSend = 9;
        public const int OpChatHistory = 10;
        public const int PushChat = 9002;
        private const int World = 1, Local = 2, Team = 3, Clan = 4, Private = 5;
        private const int HistoryMax = 50;

        private class SendReq { public int channel; public string target; public string content; }
        private class HistoryReq { public int channel; }

        private readonly List<ChatMessageDto> _history = new List<ChatMessageDto>();
        private Server _server;

        public void Register(Server server)
        {
            _server = server;
            server.Register(OpChatSend, Send);
            server.Register(OpChatHistory, History);
        }

        private static string CheckChannel(int channel)
        {
            if (channel == Team || channel == Clan) return "频道未开放";
            if (channel < World || channel > Private) return "未知频道";
            return null;
        }

        private Msg Send(Session s, Msg req)
        {
            var r = req.Read<SendReq>() ?? new SendReq();
            string text = (r.content ?? "").Trim();
            if (text.Length == 0) return Msg.Fail(2, "消息不能为空");
            if (text.Length > 200) return Msg.Fail(3, "消息过长（上限 200 字）");
            string bad = CheckChannel(r.channel);
            if (bad != null) return Msg.Fail(4, bad);

            var online = _server.LoggedIn().Where(o => o != s);
            string target = null;
            if (r.channel == Private)
            {
                target = (r.target ?? "").Trim();
                if (target.Length == 0) return Msg.Fail(5, "缺少私聊对象");
                online = online.Where(o => o.Username == target);
                if (!online.Any() && target != s.Username) return Msg.Fail(6, "对方不在线：" + target);
            }
            else if (r.channel == Local)
            {
                online = online.Where(o => o.ServerId == s.ServerId);
            }

            var m = new ChatMessageDto
            {
                channel = r.channel,
                senderId = s.AccountId,
                senderName = s.Username,
                target = target,
                content = text,
                time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                serverId = s.ServerId
            };
            _history.Add(m);
            foreach (var o in online.ToList()) o.Push(PushChat, m);
            return Msg.Ok(m);
        }

        private Msg History(Session s, Msg req)
        {
            var r = req.Read<HistoryReq>() ?? new HistoryReq();
            string bad = CheckChannel(r.channel);
            if (bad != null) return Msg.Fail(4, bad);
            var list = _history.Where(m => m.channel == r.channel && Visible(m, s)).ToList();
            if (list.Count > HistoryMax) list = list.GetRange(list.Count - HistoryMax, HistoryMax);
            return Msg.Ok(new { channel = r.channel, messages = list });
        }

        private static bool Visible(ChatMessageDto m, Session s)
        {
            if (m.channel == Local) return m.serverId == s.ServerId;
            if (m.channel == Private) return m.senderId == s.AccountId || m.target == s.Username;
            return true;
        }
    }
}
