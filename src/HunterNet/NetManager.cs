/*
 * Scene component owning the NetClient and the session lifecycle. Awake resolves the host and
 * port, creates the client and subscribes to pushes and disconnects. RequestAsync wraps the
 * tracked send in a Task with a timeout. LoginAsync connects if needed, logs in and copies the
 * reply into NetSession and the feature switches. Update and the pause and quit hooks drive
 * autosave and cloud push. A disconnect either shows the kick dialog or clears the session and
 * leaves the team room.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace HunterNet
{
    /// <summary>
    /// 场景里的网络管理器：持有 NetClient（主线程创建，回调回到主线程），
    /// 连接 ServerHost:ServerPort，请求 / 超时，按 op 分发服务器推送，被顶号时弹提示框。
    /// </summary>
    public class NetManager : MonoBehaviour
    {
        public const int DefaultPort = 19000;
        public const int DefaultTimeoutMs = 8000;

        public static NetManager Instance { get; private set; }

        /// <summary>玩家在顶号提示框点了确认：上层回到登录流程。</summary>
        public static event Action OnReturnToLogin;

        /// <summary>为空时取 PlayerPrefs "server_host"，再空则 127.0.0.1。</summary>
        public string ServerHost;
        /// <summary>为 0 时取 PlayerPrefs "server_port"，再空则 DefaultPort。</summary>
        public int ServerPort;

        public NetClient Client { get; private set; }

        public bool Connected => Client != null && Client.Connected;

        void Awake()
        {
            // The most recently awakened instance becomes Instance. OnDestroy only clears it if it
            // still points here.
            Instance = this;
            if (string.IsNullOrEmpty(ServerHost))
                ServerHost = PlayerPrefs.GetString("server_host", "127.0.0.1");
            if (ServerPort <= 0)
                ServerPort = PlayerPrefs.GetInt("server_port", DefaultPort);
            // NetClient 在构造时抓主线程 SynchronizationContext，所以必须在这里（主线程）创建
            Client = new NetClient();
            Client.OnServerPush += HandleServerPush;
            Client.OnDisconnected += HandleDisconnected;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (Client != null)
            {
                Client.OnServerPush -= HandleServerPush;
                Client.OnDisconnected -= HandleDisconnected;
                Client.ForceClose();
            }
        }

        // 常驻管理器：每帧驱动自动上云（指纹变化标脏；合并推送按 15 秒节流补推，闲置 45 秒定时补发）；
        // 切后台 / 退出前把存档落本地并送云端，退出时先冲收入上报与存档，最后才发 Logout 帧（登出后的请求服务器只回未登录）
        void Update() { AutoSaveController.Tick(); _ = CloudSaveManager.TryAutoPushAsync(); }
        void OnApplicationPause(bool paused) { if (paused) AutoSaveController.FlushOnPause(); }
        void OnApplicationQuit()
        {
            IncomeReportClient income = FindObjectOfType<IncomeReportClient>();
            if (income != null) income.OnApplicationQuit();
            AutoSaveController.FlushOnQuit();
            // Sent last and synchronously, because the income report and save flush above must
            // reach the server while still logged in.
            Client.SendLogoutSync();
        }

        public Task<bool> ConnectAsync()
        {
            return Client.ConnectAsync(ServerHost, ServerPort);
        }

        /// <summary>
        /// 发一条排队请求，回包（或失败）作为 Task 结果；超时则作废票据并回 code -1。
        /// </summary>
        public Task<NetMsg> RequestAsync(int op, object payload, int timeoutMs = DefaultTimeoutMs)
        {
            // Asynchronous continuations keep awaiting code from running inline inside the
            // callback that completes the task.
            var tcs = new TaskCompletionSource<NetMsg>(TaskCreationOptions.RunContinuationsAsynchronously);
            long ticket = Client.SendTracked(op, payload, resp => tcs.TrySetResult(resp));
            // 票据 0 = 未连接，回调已经带着 code -1 发出
            if (ticket != 0 && timeoutMs > 0)
            {
                // Captures the client that issued the ticket, so the timeout cancels the ticket on
                // that client.
                NetClient client = Client;
                Task.Delay(timeoutMs).ContinueWith(_ =>
                {
                    // Whichever comes first wins: a reply already set makes this a no-op. If the
                    // timeout wins, TrySetResult also makes a late reply's result ignored. With
                    // the default timeout of 8000 ms, a reply at 9 s is dropped.
                    if (tcs.Task.IsCompleted) return;
                    client.CancelPending(ticket, "请求超时");
                    tcs.TrySetResult(new NetMsg { op = op, code = -1, msg = "请求超时", data = "" });
                });
            }
            return tcs.Task;
        }

        /// <summary>
        /// 连接（如未连接）并登录，登录回包填入 NetSession。失败返回 null。
        /// </summary>
        public async Task<LoginResult> LoginAsync(string username, int serverId = 1)
        {
            // Connects only when not already connected. A failed connect returns null before any
            // request is sent.
            if (!Connected && !await ConnectAsync())
            {
                Debug.LogWarning("[Net] 登录失败：连不上服务器 " + ServerHost + ":" + ServerPort);
                return null;
            }
            NetMsg resp = await RequestAsync(NetMsgId.Login, new LoginReq { username = username, serverId = serverId });
            if (resp.code != 0)
            {
                Debug.LogWarning("[Net] 登录失败：" + resp.msg);
                return null;
            }
            // Only parsed on code 0. The session fields below are overwritten wholesale with this
            // reply.
            LoginResult result = JsonUtility.FromJson<LoginResult>(resp.data);
            NetSession.AccountId = result.accountId;
            NetSession.ServerId = result.serverId;
            NetSession.Token = result.token;
            NetSession.Username = result.username;
            NetSession.ResumeToken = result.resumeToken;
            NetSession.ZoneHost = result.zoneHost;
            NetSession.UdpPort = result.udpPort;
            // Missing features disable both equipment registration and server drops.
            EquipmentGrantClient.SetSupported(result.features != null && result.features.equipGrant);
            ServerBattleDropClient.SetServerDropSupported(result.features != null && result.features.serverDrop);
            Debug.Log("[Net] 登录成功：" + result.username + "（账号 " + result.accountId + "，服 " + result.serverId + "）");
            return result;
        }

        /// <summary>服务器推送按 op 分发（主线程）。</summary>
        void HandleServerPush(NetMsg msg)
        {
            switch (msg.op)
            {
                case NetMsgId.ChatPush: ChatLogic.HandlePush(msg); break;
                case NetMsgId.ScenePush: SameScreenAgent.HandleScenePush(msg); break;
                case NetMsgId.TeamPush: TeamBattleClient.HandlePush(msg); break;
                case NetMsgId.KickPush: Debug.LogWarning("[Net] 收到顶号推送，连接即将断开"); break;
            }
        }

        void HandleDisconnected()
        {
            // On a kick the session is left intact here. Clearing happens in ReturnToLogin once
            // the player confirms the dialog.
            if (Client.KickedByServer)
            {
                KickNoticeDialog.Show(null, ReturnToLogin);
                return;
            }
            // 掉线即会话结束（没有自动重连）：清空会话、离开房间（镜像的联队战斗随之收尾），同屏等按离线处理（清掉别的玩家的化身）
            NetSession.Clear();
            TeamBattleClient.LeaveRoom();
            Debug.LogWarning("[Net] 与服务器的连接已断开");
        }

        /// <summary>顶号确认后：断开、清空会话、离开房间（镜像的联队战斗随之收尾），通知上层重新登录。</summary>
        public void ReturnToLogin()
        {
            // Closes the connection before clearing the session, so nothing is sent with stale
            // credentials afterwards.
            Client.ForceClose();
            NetSession.Clear();
            TeamBattleClient.LeaveRoom();
            SaveManager.SaveOwnerAccountId = 0;   // 内存里是被顶掉的会话的存档：重新登录拉档进入前不再上行
            Debug.Log("[Net] 回到登录");
            OnReturnToLogin?.Invoke();
        }
    }
}
