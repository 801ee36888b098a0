/*
 * Protocol numbers shared with the server. 9001–9004 are pushes routed by
 * NetManager.HandleServerPush; a kick push is only logged there, and the disconnect handler shows
 * the dialog.
 */
namespace HunterNet
{
    /// <summary>
    /// 协议号（必须与服务端一致）。9000 及以上为服务器推送。
    /// </summary>
    public static class NetMsgId
    {
        public const int Login = 1;

        // 同屏（走 SendRealtime，回包不占正式请求槽）
        public const int EnterSceneReq = 12;
        public const int SceneMoveReq = 13;
        public const int SceneStateReq = 14;

        // 联队房间：进房（正式请求），转发给房间另一名成员、离开（走 SendRealtime）
        public const int RoomJoinReq = 30;
        public const int RoomRelayReq = 31;
        public const int RoomLeaveReq = 32;

        // 服务器推送
        public const int KickPush = 9001;
        public const int ChatPush = 9002;
        public const int ScenePush = 9003;
        public const int TeamPush = 9004;
    }
}
