using System;

namespace HunterNet
{
    /// <summary>
    /// 协议信封：op 协议号，code 0 为成功，msg 错误文本，data 为负载的 JSON 文本。
    /// </summary>
    [Serializable]
    public class NetMsg
    {
        public int op;
        public int code;
        public string msg;
        public string data;
    }
}
