using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using HunterNet;
using UnityEngine;
using Xunit;

// Cloud save, autosave, equipment grant, income report and server battle drops against the
// GameServer stand-in (OnlineOps).
[Collection("Engine")]
public class OnlineTests : IDisposable
{
    const float Frame = 1f / 30f;
    readonly TestEnv env = new TestEnv();
    NetManager net;

    GameServer.OnlineOps Ops
    {
        get { return GameServer.OnlineOps.For(env.Server); }
    }

    public OnlineTests()
    {
        CloudSaveManager.ResetSessionState();
        // a push or a report of an earlier test can still wait on that test's (now gone) main thread
        SetStatic(typeof(CloudSaveManager), "_pushing", false);
        SetStatic(typeof(IncomeReportClient), "_busy", false);
        SetStatic(typeof(IncomeReportClient), "_flushAt", -1f);
        ((System.Collections.IList)typeof(IncomeReportClient).GetField("_queue", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        // AutoSaveController keeps its last fingerprint and change time across logins
        SetStatic(typeof(AutoSaveController), "_lastFingerprint", "");
        SetStatic(typeof(AutoSaveController), "_lastChangeUtc", DateTime.MinValue);
    }

    public void Dispose()
    {
        env.Dispose();
        ServerBattleDropClient.Reset();
    }

    static void SetStatic(Type t, string field, object value)
    {
        t.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
    }

    /// <summary>Moves the recorded push time (or AutoSaveController's change time) back, as if seconds of wall clock had passed for it.</summary>
    static void Age(double seconds, bool autosave = false)
    {
        var fi = autosave ? typeof(AutoSaveController).GetField("_lastChangeUtc", BindingFlags.Static | BindingFlags.NonPublic)
            : typeof(CloudSaveManager).GetField("_lastPushUtc", BindingFlags.Static | BindingFlags.NonPublic);
        var v = (DateTime)fi.GetValue(null);
        if (v != DateTime.MinValue) fi.SetValue(null, v.AddSeconds(-seconds));
    }

    /// <summary>A frame first, so NetClient captures the engine's main-thread context (as in Unity's Awake).</summary>
    NetManager Login(string user)
    {
        EngineLoop.Tick(Frame);
        return env.Login(user);
    }

    /// <summary>Logs in and enters the online cloud mode with a small save (as the boot does).
    /// Without autosave, AutoSaveController (ticked by NetManager) waits out its 15 s.</summary>
    SavePlayer LoginWithSave(string user, int gold = 100, bool autosave = false)
    {
        net = net ?? Login(user);
        if (!autosave) SetStatic(typeof(AutoSaveController), "_lastChangeUtc", DateTime.UtcNow);
        SaveManager.BindOnlineAccount(NetSession.AccountId);
        SaveManager.New(-1);
        SavePlayer sp = SaveManager.GetSavePlayer();
        var actor = new ActorStat("main1", 3);
        actor.equiped[0] = new ItemInstance("wp_0001", 1);
        sp.actors.Add(actor);
        sp.items.Add(new ItemInstance("it_0001", 2));
        sp.gold = gold;
        SaveManager.EnterOnlineCloud(sp);
        return SaveManager.GetSavePlayer();
    }

    int Saves
    {
        get { return Ops.Archives.TryGetValue(NetSession.AccountId, out var a) ? a.saves : 0; }
    }

    GameServer.OnlineOps.Archive Archive
    {
        get { return Ops.Archives[NetSession.AccountId]; }
    }

    /// <summary>Frames for seconds of real time (replies need real time to come back).</summary>
    static void Run(float seconds)
    {
        EngineLoop.RunUntil(() => false, seconds);
    }

    static bool Until(Func<bool> cond, float seconds = 5f)
    {
        return EngineLoop.RunUntil(cond, seconds);
    }

    /// <summary>Until the server holds the n-th upload and the client has taken its reply.</summary>
    bool Pushed(int n)
    {
        return Until(() => Saves == n && !CloudSaveManager.LocalHasUnsyncedChanges);
    }

    // ---------- cloud save ----------

    [Fact]
    public void NewAccountPullsNoSave_PushedSavePullsBackEqual_PlainAndCompressed()
    {
        net = Login("alice");
        var first = TestEnv.Pump(CloudSaveManager.PullAsync());
        Assert.True(first.Ok);
        Assert.False(first.Exists);
        Assert.Null(first.SavePlayer);

        CloudSaveManager.ResetSessionState();
        SavePlayer sp = LoginWithSave("alice", 321);
        // a new session has not heard that the server reads compressed archives: plain upload
        CloudSaveManager.MarkDirtyAndPushSoon();
        Assert.True(Pushed(1));
        Assert.Equal(0, Archive.zip);
        Assert.Equal(321, Archive.gold);
        Assert.Equal(3, Archive.level);

        var pulled = TestEnv.Pump(CloudSaveManager.PullAsync());
        Assert.True(pulled.Ok && pulled.Exists);
        Assert.Equal(CloudSaveManager.SerializeSave(sp), CloudSaveManager.SerializeSave(pulled.SavePlayer));
        // the server issued an id for the weapon that held a local one, and the client took it
        Assert.StartsWith("S", sp.actors[0].equiped[0].instanceId);

        // the pull said zip=1: the checkpoint goes out at once (inside 15 s) and compressed
        sp.gold = 999;
        sp.items.Add(new ItemInstance("ar_0001", 1));
        CloudSaveManager.MarkDirtyAndPushSoon();
        Run(0.5f);
        Assert.Equal(1, Saves);
        CloudSaveManager.PushCheckpointNow();
        Assert.True(Pushed(2));
        Assert.Equal(1, Archive.zip);
        pulled = TestEnv.Pump(CloudSaveManager.PullAsync());
        Assert.Equal(999, pulled.SavePlayer.gold);
        Assert.Equal(CloudSaveManager.SerializeSave(sp), CloudSaveManager.SerializeSave(pulled.SavePlayer));
    }

    [Fact]
    public void PushesInside15sMerged_BattleDefersUntilItEnds()
    {
        SavePlayer sp = LoginWithSave("bob");
        CloudSaveManager.MarkDirtyAndPushSoon();
        Assert.True(Pushed(1));

        for (int i = 1; i <= 3; i++)
        {
            sp.gold = 100 + i;
            CloudSaveManager.MarkDirtyAndPushSoon();
            Run(0.3f);
        }
        Assert.Equal(1, Saves);
        Assert.True(CloudSaveManager.LocalHasUnsyncedChanges);
        // past 15 s the next change takes everything pending in one push
        Age(16);
        sp.gold = 200;
        CloudSaveManager.MarkDirtyAndPushSoon();
        Assert.True(Pushed(2));
        Run(0.5f);
        Assert.Equal(2, Saves);
        Assert.Equal(200, Archive.gold);

        // in battle even a checkpoint waits; the battle's end sends it
        var gm = new GameObject("GameManager").AddComponent<GameManager>();
        gm.OnBattleForEnemyGroup(RuntimeEnemyGroup.Build("EG_10001"));
        sp.gold = 300;
        CloudSaveManager.MarkDirtyAndPushSoon();
        CloudSaveManager.PushCheckpointNow();
        Run(0.5f);
        Assert.Equal(2, Saves);
        gm.OnBattleEnd(true, true);
        Assert.True(Pushed(3));
        Assert.Equal(300, Archive.gold);
        Assert.False(CloudSaveManager.LocalHasUnsyncedChanges);
    }

    [Fact]
    public void ExplicitRejection_StopsAutomaticPushes()
    {
        SavePlayer sp = LoginWithSave("carol");
        string token = NetSession.Token;
        NetSession.Token = "stale";          // signed with the wrong key: the server answers 1301
        CloudSaveManager.MarkDirtyAndPushSoon();
        Assert.True(Until(() => !CloudSaveManager.LocalHasUnsyncedChanges));
        Assert.Equal(0, Saves);

        NetSession.Token = token;
        Age(60);
        sp.gold = 5;
        CloudSaveManager.MarkDirtyAndPushSoon();
        Run(0.5f);
        Assert.Equal(0, Saves);
        // a checkpoint still goes out and clears the rejection
        CloudSaveManager.PushCheckpointNow();
        Assert.True(Pushed(1));
        Assert.Equal(5, Archive.gold);
    }

    [Fact]
    public void FlushBeforeQuitSync_LandsLastChange_BehindARequestInFlight()
    {
        const int OpHeld = 77;
        var held = new ConcurrentQueue<GameServer.Session>();
        env.Server.Register(OpHeld, (s, req) => { held.Enqueue(s); return null; });
        SavePlayer sp = LoginWithSave("dave");
        CloudSaveManager.MarkDirtyAndPushSoon();
        Assert.True(Pushed(1));

        sp.gold = 4242;
        CloudSaveManager.MarkDirtyAndPushSoon();   // throttled: stays pending
        net.RequestAsync(OpHeld, "busy", 5000);    // the one in-flight slot is taken
        Assert.True(Until(() => held.Count == 1));
        Assert.True(held.TryPeek(out var session));
        Task.Run(async () => { await Task.Delay(300); lock (env.Server.Sync) session.Push(OpHeld, "done"); });

        // runs on the main thread and blocks it: no frame runs until it returns
        var sw = System.Diagnostics.Stopwatch.StartNew();
        CloudSaveManager.FlushBeforeQuitSync(2500);
        Assert.True(sw.ElapsedMilliseconds < 2500, "waited out the timeout");
        Assert.Equal(2, Saves);
        Assert.Equal(4242, Archive.gold);
        Assert.False(CloudSaveManager.LocalHasUnsyncedChanges);
    }

    [Fact]
    public void KickedDevice_OtherDeviceSaves_ReloginKeepsItsSave()
    {
        // device A boots as the example does: a new account's save, pushed
        Example.Program.Setup(new[] { "--server-port", env.Server.Port.ToString(), "--cdn-root", "http://127.0.0.1:1",
            "--data", env.DataPath, "--user", "olga" });
        Assert.True(Until(() => GameManager.GetInstance()?.player != null && Saves > 0 && !CloudSaveManager.LocalHasUnsyncedChanges, 30f));
        NetManager a = NetManager.Instance;
        // device B logs in (A is kicked, the notice is up) and saves gold 5555
        NetManager b = env.Login("olga");
        TestEnv.Use(a);
        Assert.True(Until(() => GameObject.Find("KickNoticeCanvas") != null));
        SavePlayer other = CloudSaveManager.DeserializeSave(CloudSaveManager.SerializeSave(SaveManager.GetSavePlayer()));
        other.gold = 5555;
        string json = CloudSaveManager.SerializeSave(other);
        var saved = b.RequestAsync(7, new SaveArchiveReq { accountId = NetSession.AccountId, data = json, gold = 5555, sign = SaveSigner.Sign(json) });
        Assert.Equal(0, TestEnv.Pump(saved).code);

        // A confirms at once and logs in again: it pulls B's save and pushes nothing of its own
        GameObject.Find("KickNoticeCanvas").transform.Find("Box/Confirm").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(Until(() => SaveManager.GetSavePlayer()?.gold == 5555 && !CloudSaveManager.LocalHasUnsyncedChanges));
        Run(1f);
        Assert.Equal(5555, Archive.gold);
        Assert.Equal(5555, SaveManager.GetSavePlayer().gold);
    }

    // ---------- autosave ----------

    [Fact]
    public void AutoSave_PushesOnceWhenGoldChanges_NotWhileNothingChanges()
    {
        SavePlayer sp = LoginWithSave("erin", autosave: true);
        // NetManager's Update ticks AutoSaveController: the first frame records and pushes the save
        Assert.True(Pushed(1));

        // 15 s on, Tick's window (from the change) has passed but the push's (from its reply) not quite
        sp.gold += 50;
        Age(15, true);
        Run(0.5f);
        Assert.Equal(1, Saves);
        Assert.True(CloudSaveManager.LocalHasUnsyncedChanges);
        // a moment later the push's window passes too: NetManager's periodic push takes the change
        Age(15);
        Assert.True(Pushed(2));
        Assert.Equal(150, Archive.gold);

        Age(30);
        Run(0.5f);
        Assert.Equal(2, Saves);
        // past 45 s without a push it resends once
        Age(16);
        Assert.True(Pushed(3));
        Run(0.5f);
        Assert.Equal(3, Saves);
    }

    [Fact]
    public void Quit_WritesLocalFileAndCloud()
    {
        SavePlayer sp = LoginWithSave("frank", autosave: true);
        Assert.True(Pushed(1));
        sp.gold = 777;

        EngineLoop.Quit();   // NetManager.OnApplicationQuit -> AutoSaveController.FlushOnQuit

        Assert.Equal(2, Saves);
        Assert.Equal(777, Archive.gold);
        string file = Path.Combine(env.DataPath, "DataOnline_" + NetSession.AccountId + ".save");
        using (var fs = File.OpenRead(file))
        {
            var local = (SavePlayer)new BinaryFormatter().Deserialize(fs);
            Assert.Equal(777, local.gold);
        }
    }

    // ---------- equipment grant ----------

    static List<ItemInstance> Grant(List<EquipmentGrantClient.Ask> asks)
    {
        List<ItemInstance> got = null;
        bool done = false;
        EquipmentGrantClient.Grant("test", asks, l => { got = l; done = true; });
        Assert.True(Until(() => done));
        return got;
    }

    [Fact]
    public void GrantTwoItems_ServerIds_AffixAsked_AndWreckGrant()
    {
        LoginWithSave("gina");
        Assert.True(EquipmentGrantClient.Supported);   // announced at login
        var design = new EquipmentGrantClient.Ask("ar_0001", 1) { mode = "design", affixId = "affix_zhuangjia", affixStar = 2 };
        var got = Grant(new List<EquipmentGrantClient.Ask> { new EquipmentGrantClient.Ask("wp_0001", 1), design });
        Assert.Equal(new[] { "wp_0001", "ar_0001" }, got.Select(i => i.id));
        Assert.All(got, i => Assert.StartsWith("S", i.instanceId));
        Assert.NotEqual(got[0].instanceId, got[1].instanceId);
        Assert.Equal("affix_zhuangjia", got[1].affixId);
        Assert.Equal(2, got[1].affixStar);

        // the wreck's equipment goes through the server when online: star by level 40 / legend 1
        List<ItemInstance> wreck = null;
        bool failed = false;
        ItemUtil.GrantAffixEquipment("wreck", "wp_0001", "affix_huixin", 40, 1, l => wreck = l, () => failed = true);
        Assert.True(Until(() => wreck != null || failed));
        Assert.StartsWith("S", Assert.Single(wreck).instanceId);
        Assert.Equal(4, wreck[0].affixStar);
    }

    [Fact]
    public void OffOfflineOrRefused_AnswerNull()
    {
        LoginWithSave("hank");
        var ask = new List<EquipmentGrantClient.Ask> { new EquipmentGrantClient.Ask("wp_0001", 1) };
        // refused: nothing in the request can be granted
        Assert.Null(Grant(new List<EquipmentGrantClient.Ask> { new EquipmentGrantClient.Ask("", 1) }));
        // off
        EquipmentGrantClient.SetSupported(false);
        Assert.Null(Grant(ask));
        EquipmentGrantClient.SetSupported(true);
        // offline: no request, and the wreck stays on the map
        net.Client.ForceClose();
        Assert.Null(Grant(ask));
        bool failed = false;
        ItemUtil.GrantAffixEquipment("wreck", "wp_0001", "", 1, 0, l => { }, () => failed = true);
        Assert.True(failed);
    }

    [Fact]
    public void IdAdopter_WritesAtItsPath_LeavesWrongPathAlone()
    {
        SavePlayer sp = LoginWithSave("ivy");
        var weapon = sp.actors[0].equiped[0];
        var potion = sp.items[0];
        EquipmentIdAdopter.Apply("{\"equipmentIdPatches\":[" +
            "{\"path\":\"actors[0]/equiped[0]\",\"instanceId\":\"S123\",\"affixId\":\"affix_huixin\",\"affixStar\":3}," +
            "{\"path\":\"actors[0]/equiped[9]\",\"instanceId\":\"S124\"}," +
            "{\"path\":\"actors[x]/equiped[0]\",\"instanceId\":\"S125\"}," +
            "{\"path\":\"gold\",\"instanceId\":\"S126\"}]}");
        Assert.Equal("S123", weapon.instanceId);
        Assert.Equal("affix_huixin", weapon.affixId);
        Assert.Equal(3, weapon.affixStar);
        Assert.Null(potion.instanceId);
        Assert.Null(sp.actors[0].equiped[1]);
    }

    // ---------- income report ----------

    [Fact]
    public void TwoSources_OneMergedBatch()
    {
        LoginWithSave("jack");
        IncomeReportClient.Report(IncomeReportClient.SrcBattle, 100, 0);
        IncomeReportClient.Report(IncomeReportClient.SrcTask, 50, 5, "任务");
        IncomeReportClient.Report(IncomeReportClient.SrcBattle, 20, 0);
        Run(0.3f);
        Assert.Empty(Ops.IncomeLog);
        Assert.True(Until(() => Ops.IncomeLog.Count == 1));
        Run(1f);
        var req = Assert.Single(Ops.IncomeLog);
        Assert.Equal(new[] { "battle", "task" }, req.items.Select(i => i.src));
        Assert.Equal(120, req.items[0].gold);
        Assert.Equal(5, req.items[1].legend);
        Assert.Equal(170, Ops.GoldLedger[NetSession.AccountId]);
    }

    [Fact]
    public void FailedSend_RetriedOnceWithSameReqId()
    {
        LoginWithSave("kate");
        IncomeReportClient.Report(IncomeReportClient.SrcEvent, 10, -1);   // the server refuses a negative amount
        Assert.True(Until(() => Ops.IncomeLog.Count == 2, 10f));
        Run(2f);
        Assert.Equal(2, Ops.IncomeLog.Count);
        Assert.Equal(Ops.IncomeLog[0].reqId, Ops.IncomeLog[1].reqId);
        Assert.False(Ops.GoldLedger.ContainsKey(NetSession.AccountId));
    }

    [Fact]
    public void QuitRightAfterReport_SentBeforeLogout()
    {
        LoginWithSave("lily");
        IncomeReportClient.Report(IncomeReportClient.SrcBattle, 250, 0);
        EngineLoop.Quit();   // NetManager (made first) also logs out at quit
        Assert.True(System.Threading.SpinWait.SpinUntil(() => Ops.IncomeLog.Count == 1 && Ops.GoldLedger.ContainsKey(NetSession.AccountId), 5000));
        Assert.Equal(250, Ops.GoldLedger[NetSession.AccountId]);
    }

    [Fact]
    public void InstanceDestroyedWhileSending_TheNextOneStillSends()
    {
        LoginWithSave("nora");
        var handlers = (System.Collections.IDictionary)typeof(GameServer.Server).GetField("_handlers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(env.Server);
        var income = (GameServer.OpHandler)handlers[GameServer.OnlineOps.OpIncome];
        int got = 0;
        env.Server.Register(GameServer.OnlineOps.OpIncome, (s, req) =>
        {
            if (System.Threading.Interlocked.Increment(ref got) == 1) System.Threading.Thread.Sleep(1000);
            return income(s, req);
        });
        IncomeReportClient.Report(IncomeReportClient.SrcBattle, 100, 0);
        Assert.True(Until(() => got == 1));
        // a scene change takes the instance with its send; the next report makes a new one
        UnityEngine.Object.Destroy(IncomeReportClient.GetInstance().gameObject);
        Run(0.1f);
        IncomeReportClient.Report(IncomeReportClient.SrcTask, 30, 0);
        Assert.True(Until(() => Ops.IncomeLog.Count == 2));
        Assert.Equal(130, Ops.GoldLedger[NetSession.AccountId]);
    }

    // ---------- server battle drops ----------

    GameManager gm;
    BattleMenuPanel menu;

    /// <summary>The map's encounter, then the battle scene's objects as Unity would load them.</summary>
    void StartBattle()
    {
        gm = new GameObject("GameManager").AddComponent<GameManager>();
        gm.OnBattleForEnemyGroup(RuntimeEnemyGroup.Build("EG_10001"));
        TestEnv.LoadBattleScene();
        menu = BattleMenuPanel.GetInstance();
    }

    /// <summary>Attacks every round until the battle is over.</summary>
    void FightToEnd()
    {
        for (float t = 0f; t < 120f && gm.BattleSceneBusy(); t += Frame)
        {
            if (menu.IsActive)
            {
                Battler unit = menu.battler;
                while (menu.IsActive && menu.battler == unit)
                {
                    InputManager.GetInstance().myJoystickController.aBtn.onClick.Invoke();
                    Frame1();
                }
                continue;
            }
            Frame1();
        }
        Assert.False(gm.BattleSceneBusy(), "battle did not end");
    }

    /// <summary>A frame with a short real pause, so replies keep up with the 8 s real-time guards.</summary>
    static void Frame1()
    {
        System.Threading.Thread.Sleep(2);
        EngineLoop.Tick(Frame);
    }

    [Fact]
    public void OpenBeforeBattle_SettleAfterWin_DropsInBattleParamAndBag()
    {
        SavePlayer sp = LoginWithSave("leo");
        sp.actors[0].level = 30;
        Ops.DropPool = new List<string> { "wp_0001" };
        StartBattle();
        Assert.True(Until(() => !string.IsNullOrEmpty(ServerBattleDropClient.BattleId), 2f));
        var run = Ops.Runs[ServerBattleDropClient.BattleId];
        Assert.Equal("EG_10001", run.enemyGroup);
        Assert.False(run.settled);

        FightToEnd();

        Assert.True(BattleResult.isWin);
        Assert.True(run.settled);
        var drop = Assert.Single(run.drops);
        var gi = BattleParam.getItems["SERVER:" + drop.instanceId];
        Assert.Equal("wp_0001", gi.item.id);
        Assert.Contains(sp.items, i => i.id == "wp_0001" && i.instanceId == drop.instanceId);
    }

    [Fact]
    public void SettleTimeout_BattleEndsWithoutServerDrops()
    {
        SavePlayer sp = LoginWithSave("mia");
        sp.actors[0].level = 30;
        env.Server.Register(GameServer.OnlineOps.OpRunSettle, (s, req) => null);   // never answered
        StartBattle();
        Assert.True(Until(() => !string.IsNullOrEmpty(ServerBattleDropClient.BattleId), 2f));

        FightToEnd();

        Assert.True(BattleResult.isWin);
        Assert.DoesNotContain(BattleParam.getItems.Keys, k => k.StartsWith("SERVER:"));
        Assert.DoesNotContain(sp.items, i => i.instanceId != null && i.instanceId.StartsWith("S"));
    }

    [Fact]
    public void DropsWithoutInstanceIds_EachOneKept()
    {
        SavePlayer sp = LoginWithSave("olga");
        sp.actors[0].level = 30;
        env.Server.Register(GameServer.OnlineOps.OpRunSettle, (s, req) => GameServer.Msg.Ok(new
        {
            drops = new[] { new { itemId = "wp_0001", num = 1 }, new { itemId = "it_0001", num = 2 } }
        }));
        StartBattle();
        Assert.True(Until(() => !string.IsNullOrEmpty(ServerBattleDropClient.BattleId), 2f));

        FightToEnd();

        Assert.True(BattleResult.isWin);
        Assert.Equal(new[] { "wp_0001", "it_0001" }, BattleParam.getItems.Where(p => p.Key.StartsWith("SERVER:")).Select(p => p.Value.item.id));
    }

    [Fact]
    public void OpenUnanswered_GuardEndsWait_WinIncomeStillReported()
    {
        SavePlayer sp = LoginWithSave("nina");
        sp.actors[0].level = 30;
        env.Server.Register(GameServer.OnlineOps.OpRunOpen, (s, req) => null);   // never answered
        StartBattle();
        Assert.True(Until(() => ServerBattleDropClient.Waiting, 2f));
        // the open time-out guard runs on the battle's BattleManager
        Assert.True(Until(() => !ServerBattleDropClient.Waiting, 10f));

        FightToEnd();

        Assert.True(BattleResult.isWin);
        Assert.DoesNotContain(BattleParam.getItems.Keys, k => k.StartsWith("SERVER:"));
        // the abandoned open no longer holds the request slot: the win's income report goes through
        Assert.True(Until(() => Ops.GoldLedger.ContainsKey(NetSession.AccountId), 5f));
    }
}
