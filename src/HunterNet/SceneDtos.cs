/*
 * Serializable payloads for the shared-scene view: the enter, move and state reports a client
 * sends, the player list returned on entering, and per-player records delivered in pushes.
 * Followers travel as an array of unit, vehicle and skin ids alongside the owner's own vehicle and
 * skin.
 */
using System;

namespace HunterNet
{
    /// <summary>随主人格上报的一名伙伴：unitId（角色 id）、所乘战车外观、皮肤。</summary>
    [Serializable]
    public class FollowerWrap
    {
        public string unitId;
        public string vehicleId;
        public string skinId;
    }

    /// <summary>进图上报（op 12）：地图、格子坐标、朝向、状态、战车、皮肤与伙伴组。</summary>
    [Serializable]
    public class EnterSceneReq
    {
        public string locId;
        public float x;
        public float y;
        public string dir;
        public int state;
        public string vehicleId;
        public string unitId;
        /// <summary>
        /// An array rather than a list, matching ScenePlayerInfo.followers so both sides use the
        /// same shape.
        /// </summary>
        public FollowerWrap[] followers;
        public string skinId;
    }

    /// <summary>进图回包：同一地图上已在的其他玩家。</summary>
    [Serializable]
    public class EnterSceneResult
    {
        public ScenePlayerInfo[] players;
    }

    /// <summary>移动上报（op 13）：seq 每次移动递增，ts 为发送方时间（秒）。</summary>
    [Serializable]
    public class SceneMoveReq
    {
        public float x;
        public float y;
        public string dir;
        public string unitId;
        public string skinId;
        /// <summary>
        /// Increases with every move. Together with ts it lets the receiver order updates.
        /// </summary>
        public int seq;
        public float ts;
    }

    /// <summary>状态上报（op 14）：state 0=地图 1=战斗；战车、皮肤与伙伴组。</summary>
    [Serializable]
    public class SceneStateReq
    {
        public int state;
        public string vehicleId;
        public string unitId;
        public FollowerWrap[] followers;
        public string skinId;
    }

    /// <summary>同屏里的一名其他玩家（进图回包与推送共用）。</summary>
    [Serializable]
    public class ScenePlayerInfo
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
        public FollowerWrap[] followers;
        /// <summary>
        /// The same seq and ts the sender put in its move report, carried back to other players.
        /// </summary>
        public int seq;
        public float ts;
    }

    /// <summary>同屏推送（op 9003）：action 1=进入/刷新 2=移动 3=状态 4=移除 5=离开（留名牌）。</summary>
    [Serializable]
    public class ScenePushMsg
    {
        public int action;
        /// <summary>
        /// A single player record per push. The action value tells whether it is an add, move,
        /// state change or removal.
        /// </summary>
        public ScenePlayerInfo player;
    }
}
