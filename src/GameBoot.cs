/*
 * Runs startup in one coroutine: wait for the hotfix gate on the first start, log in through
 * NetManager, then either fall back to a local save offline, or open the realtime UDP channel,
 * pull the cloud save and enter the map. A return-to-login event reruns the same coroutine without
 * the gate. EnterMap builds the input, menu, lift panel and GameManager objects the first time and
 * afterwards only asks the existing GameManager to move to the save location.
 */
using System.Collections;
using System.Threading.Tasks;
using HunterNet;
using UnityEngine;

/// <summary>
/// 启动场景的入口：热更 / 资源门 → 连接并登录 → 之后的步骤（拉云存档、进地图）接在同一个协程里；
/// 连不上服务器时离线进本地存档。
/// 场景里另有 NetManager、HotfixUpdatePanel 等管理器。
/// </summary>
public class GameBoot : MonoBehaviour
{
    void Start()
    {
        // The static event is unsubscribed in OnDestroy so it does not keep calling into a
        // destroyed component.
        NetManager.OnReturnToLogin += OnReturnToLogin;
        StartCoroutine(Boot(true));
    }

    void OnDestroy()
    {
        NetManager.OnReturnToLogin -= OnReturnToLogin;
    }

    // 被顶号后玩家确认：重新登录
    void OnReturnToLogin()
    {
        StartCoroutine(Boot(false));
    }

    IEnumerator Boot(bool gate)
    {
        if (gate)
            yield return HotfixStartupGate.WaitGate();

        // 连接并登录（NetManager 的地址取自 PlayerPrefs server_host / server_port）
        var net = NetManager.Instance;
        if (net == null)
        {
            Debug.LogError("[Boot] 场景里没有 NetManager");
            yield break;
        }
        Task<LoginResult> login = net.LoginAsync(PlayerPrefs.GetString("username", "player"));
        // The task is polled each frame instead of awaited, so the rest of Boot continues inside
        // the coroutine on Unity's main thread.
        while (!login.IsCompleted)
            yield return null;
        if (login.Result == null)
        {
            // 连不上服务器：离线进入，读第一个已有的本地存档，没有则在第一个空位建新档
            Debug.LogWarning("[Boot] 登录失败，离线进入游戏");
            SaveManager.OnlineMode = false;
            int slot = 0;
            // Example: only slot 1 exists, so slot stops at 1 and loads it; if none of slots 0..2
            // exists, a new save goes to the first empty index.
            while (slot < 3 && !SaveManager.IsSaveFileExist(slot))
                slot++;
            if (slot < 3)
                SaveManager.Load(slot);
            else
                SaveManager.New(SaveManager.FindFirstEmptySaveIndex());
            EnterMap();
            yield break;
        }
        // 同屏：按本次登录开 UDP 实时通道；被顶号后重新登录时同屏重报进图/状态
        RealtimeUdpClient.Start(NetSession.ZoneHost, NetSession.UdpPort, NetSession.ResumeToken);
        if (!gate) SameScreenAgent.OnReconnected();

        // ---- 登录之后的启动步骤接在这里（按顺序）：拉取云存档、进入地图 ----

        // 拉取云存档：有档 → 进云档模式；新账号 → 建新档，同样进云档模式
        SaveManager.BindOnlineAccount(login.Result.accountId);
        CloudSaveManager.ResetSessionState();
        Task<CloudSaveManager.PullResult> pull = CloudSaveManager.PullAsync();
        while (!pull.IsCompleted)
            yield return null;
        // A failed pull stops boot here with no map entered; the offline fallback applies only to
        // a failed login.
        if (!pull.Result.Ok)
        {
            Debug.LogWarning("[Boot] 拉取云存档失败，无法进入游戏：" + pull.Result.Message);
            yield break;
        }
        SavePlayer sp = pull.Result.SavePlayer;
        if (!pull.Result.Exists)
        {
            // A new account gets a fresh save created with index -1, then that save is handed to
            // cloud mode like a pulled one.
            SaveManager.New(-1);
            sp = SaveManager.GetSavePlayer();
        }
        SaveManager.EnterOnlineCloud(sp);

        EnterMap();
    }

    /// <summary>
    /// 进入地图：输入、菜单、电梯面板与地图管理器放到对象上，GameManager 放下玩家并在存档位置接管
    /// </summary>
    internal static void EnterMap()
    {
        // Both boot paths reach here; a null save means neither loading nor New produced one.
        if (SaveManager.GetSavePlayer() == null)
        {
            Debug.LogWarning("[Boot] 没有存档，无法进入地图");
            return;
        }
        GameManager gm = GameManager.GetInstance();
        // The managers are created only when no GameManager exists, so a relogin reuses them and
        // only re-places the player.
        if (gm == null)
        {
            new GameObject("InputManager").AddComponent<InputManager>();
            new GameObject("MenuPanel").AddComponent<MenuPanel>();
            NewLiftPanel();
            gm = new GameObject("GameManager").AddComponent<GameManager>();
        }
        if (SameScreenAgent.Instance == null)
            new GameObject("SameScreenAgent").AddComponent<SameScreenAgent>();
        gm.EnterSaveLocation();
    }

    // 电梯面板（Awake 后自己隐藏）：子节点 0 是列表，列表的子节点 0 是项模板（子节点 0 光标、名字文字）
    static void NewLiftPanel()
    {
        GameObject panelObj = new GameObject("LiftPanel");
        GameObject list = new GameObject("List");
        list.transform.SetParent(panelObj.transform, false);
        GameObject template = new GameObject("Item");
        template.transform.SetParent(list.transform, false);
        new GameObject("Cursor").transform.SetParent(template.transform, false);
        GameObject nameObj = new GameObject("Name");
        nameObj.transform.SetParent(template.transform, false);
        nameObj.AddComponent<TMPro.TextMeshProUGUI>();
        template.AddComponent<LiftItem>();
        panelObj.AddComponent<LiftPanel>();
    }
}
