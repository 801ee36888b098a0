using System;
using System.IO;
using System.Threading.Tasks;
using HunterNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Shared test setup: a temp persistentDataPath, a reset engine loop and offline game state, the
/// GameServer stand-in on a free port, and NetManagers logged in through NetManager.LoginAsync (as the boot does).
/// </summary>
public sealed class TestEnv : IDisposable
{
    /// <summary>EngineLoop.Reset destroys every object, the table rows DataUtil built included: rebuild them.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RebuildTablesOnReset() => EngineLoop.AfterReset += DataUtil.Load;

    public readonly string DataPath;
    public readonly GameServer.Server Server;

    public TestEnv(bool server = true)
    {
        DataPath = Path.Combine(Path.GetTempPath(), "hunter-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataPath);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
        EngineLoop.Reset();
        NetSession.Clear();
        SaveManager.OnlineMode = false;
        SaveManager.instance = null;
        ActorSkinResolver.ClearCache();
        BattleParam.OnBattleEnd();
        if (server)
        {
            Server = new GameServer.Server(port: 0);
            Server.Start();
        }
    }

    /// <summary>A NetManager on its own GameObject pointed at the server (becomes NetManager.Instance).</summary>
    public NetManager NewManager()
    {
        var m = new GameObject("NetManager").AddComponent<NetManager>();
        m.ServerHost = "127.0.0.1";
        m.ServerPort = Server.Port;
        return m;
    }

    /// <summary>A new NetManager, connected and logged in; NetSession holds this login.</summary>
    public NetManager Login(string username)
    {
        var m = NewManager();
        if (Pump(m.LoginAsync(username)) == null) throw new InvalidOperationException("login failed: " + username);
        return m;
    }

    /// <summary>Makes m NetManager.Instance again.</summary>
    public static void Use(NetManager m)
    {
        typeof(NetManager).GetProperty("Instance").SetValue(null, m);
    }

    /// <summary>Runs frames until the task completes (callbacks are posted to the main thread).</summary>
    public static T Pump<T>(Task<T> task, float seconds = 10f)
    {
        Pump((Task)task, seconds);
        return task.Result;
    }

    public static void Pump(Task task, float seconds = 10f)
    {
        EngineLoop.RunUntil(() => task.IsCompleted, seconds);
        if (!task.IsCompleted) throw new TimeoutException("task not completed in " + seconds + " s");
    }

    /// <summary>The on-screen joystick the player presses.</summary>
    public static MyJoystickController Pad
    {
        get { return InputManager.GetInstance().myJoystickController; }
    }

    /// <summary>One press of a joystick button, then one frame.</summary>
    public static void Press(Button btn)
    {
        btn.onClick.Invoke();
        EngineLoop.Tick(1f / 30f);
    }

    /// <summary>The battle scene's objects as Unity would load them, after GameManager asked for the scene.</summary>
    public static BattleManager LoadBattleScene()
    {
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(SceneID.Battle));
        GameObject canvas = new GameObject("BattleCanvas");
        canvas.AddComponent<BattleMsgPanel>();
        new GameObject("BattleMenuPanel").AddComponent<BattleMenuPanel>();
        GameObject bmObj = new GameObject("BattleManager");
        bmObj.SetActive(false);
        bmObj.AddComponent<AudioSource>();
        BattleManager bm = bmObj.AddComponent<BattleManager>();
        bm.battleCamera = new GameObject("BattleCamera").AddComponent<Camera>();
        bm.battleCanvas = canvas.AddComponent<RawImage>();
        bm.battleBgm = new[] { new AudioClip(), new AudioClip() };
        bm.battlerParent = new GameObject("Battlers");
        bm.playerEmptyAction = new GameObject("PlayerEmptyAction");
        bm.playerEmptyAction.AddComponent<NearAtkAction>();
        bm.whiteMatArr = new[] { new Material((Shader)null), new Material((Shader)null) };
        bmObj.SetActive(true);
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(SceneManager.FirstSceneName));
        return bm;
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        Server?.Stop();
        NetSession.Clear();
        SaveManager.OnlineMode = false;
        SaveManager.instance = null;
        BattleParam.OnBattleEnd();
        try { Directory.Delete(DataPath, true); } catch (Exception) { }
    }
}
