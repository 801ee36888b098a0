/*
 * Serializable chat payloads exchanged as JSON. A message record serves both push 9002 and history
 * results. There is a send request carrying channel, private-chat target and text, and a
 * channel-keyed history request whose result returns a message list.
 */
using System;
using System.Collections.Generic;

namespace HunterNet
{
    /// <summary>一条聊天消息（推送 9002 与历史回包里的一项）。</summary>
    [Serializable]
    public class ChatMessage
    {
        public int channel;
        public long senderId;
        public string senderName;
        /// <summary>私聊对象名字；其它频道为空。</summary>
        public string target;
        public string content;
        /// <summary>服务器时间（Unix 毫秒）。</summary>
        public long time;
        public int serverId;
    }

    [Serializable]
    public class ChatSendReq
    {
        public int channel;
        public string target;
        public string content;
    }

    [Serializable]
    public class ChatHistoryReq
    {
        public int channel;
    }

    [Serializable]
    public class ChatHistoryResult
    {
        public int channel;
        public List<ChatMessage> messages;
    }
}
