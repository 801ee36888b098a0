/*
 * Static holder for the logged-in session, filled by NetManager.LoginAsync. The UDP channel and
 * save signer read it.
 */
namespace HunterNet
{
    /// <summary>
    /// 当前登录会话（登录回包填入，回登录界面时清空）。
    /// </summary>
    public static class NetSession
    {
        public static long AccountId;
        public static int ServerId;
        public static string Token;
        public static string Username;
        /// <summary>UDP 实时通道的续连凭证。</summary>
        public static string ResumeToken;
        public static string ZoneHost;
        public static int UdpPort;

        /// <summary>
        /// Resets every field to its default, which is how callers detect "not logged in"
        /// (AccountId 0, Token null).
        /// </summary>
        public static void Clear()
        {
            AccountId = 0;
            ServerId = 0;
            Token = null;
            Username = null;
            ResumeToken = null;
            ZoneHost = null;
            UdpPort = 0;
        }
    }
}
