/*
 * Serializable login payloads. The request names the user and server. The reply carries session
 * credentials, the zone host and UDP port for the realtime channel, and optional feature flags.
 */
using System;

namespace HunterNet
{
    /// <summary>登录请求（op 1）。</summary>
    [Serializable]
    public class LoginReq
    {
        public string username;
        public int serverId;
    }

    /// <summary>登录回包：会话信息 + 服务端支持的可选功能。</summary>
    [Serializable]
    public class LoginResult
    {
        public long accountId;
        public int serverId;
        public string username;
        public string token;
        public string resumeToken;
        public string zoneHost;
        public int udpPort;
        /// <summary>
        /// May be absent in the JSON. NetManager.LoginAsync treats a null value as both features
        /// unsupported.
        /// </summary>
        public LoginFeatures features;
    }

    /// <summary>服务端声明支持的功能开关（字段名与服务端 Features 键一致）。</summary>
    [Serializable]
    public class LoginFeatures
    {
        /// <summary>装备登记（op 61）→ EquipmentGrantClient.SetSupported。</summary>
        public bool equipGrant;
        /// <summary>战斗掉落权威化（op 59/60）→ ServerBattleDropClient.SetServerDropSupported。</summary>
        public bool serverDrop;
    }
}
