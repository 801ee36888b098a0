using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using HunterNet;
using TMPro;
using UnityEngine;
using Xunit;

// Same screen: two clients in one process, each logged in to the server stand-in with its own save, map and player,
// and a SameScreenAgent as the boot puts it. The game's singletons (NetManager, GameManager, SameScreenAgent,
// SaveManager, NetSession) are switched to a client before it runs a frame; each client's NetClient posts its
// callbacks to its own queue, run only in that client's frames, so a push lands on the client it was sent to.
[Collection("Engine")]
public class SameScreenTests : IDisposable
{
    const float Dt = 1f / 30f;
    const string Map = "town_01";

    sealed class QueueContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> _q = new ConcurrentQueue<(SendOrPostCallback, object)>();
        public override void Post(SendOrPostCallback d, object state) { _q.Enqueue((d, state)); }
        public void Drain() { while (_q.TryDequeue(out var w)) w.Item1(w.Item2); }
    }

    sealed class Side
    {
        public string Name;
        public readonly QueueContext Ctx = new QueueContext();
        public NetManager Net;
        public SaveManager Save;
        public GameManager Gm;
        public SameScreenAgent Agent;
        public long Account;   // the account it logged in to; AccountId.. below are its NetSession
        public long AccountId;
        public int ServerId;
        public string Token, ResumeToken, ZoneHost;
        public int UdpPort;
        public PlayerContorlNew Player { get { return Gm.player.GetComponent<PlayerContorlNew>(); } }
    }

    static readonly FieldInfo GmInstance = typeof(GameManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly PropertyInfo AgentInstance = typeof(SameScreenAgent).GetProperty("Instance");
    static readonly FieldInfo AgentContainer = typeof(SameScreenAgent).GetField("_container", BindingFlags.NonPublic | BindingFlags.Instance);

    readonly TestEnv env = new TestEnv();
    readonly List<Side> sides = new List<Side>();
    /// <summary>Called after every round of frames in Run.</summary>
    Action observe;

    public SameScreenTests()
    {
        new GameObject("InputManager").AddComponent<InputManager>();
        new GameObject("MenuPanel").AddComponent<MenuPanel>();
    }

    public void Dispose()
    {
        AgentInstance.SetValue(null, null);
        GmInstance.SetValue(null, null);
        SaveManager.instance = null;
        SaveManager.OnlineMode = false;
        SaveManager.OnlineAccountId = SaveManager.SaveOwnerAccountId = 0;
        RealtimeUdpClient.Start(null, 0, null);
        env.Dispose();
    }

    // ---- two clients in one process ----

    void Activate(Side s)
    {
        TestEnv.Use(s.Net);
        GmInstance.SetValue(null, s.Gm);
        AgentInstance.SetValue(null, s.Agent);
        SaveManager.instance = s.Save;
        SaveManager.OnlineMode = s.Save != null;
        SaveManager.OnlineAccountId = SaveManager.SaveOwnerAccountId = s.Account;
        NetSession.AccountId = s.AccountId;
        NetSession.ServerId = s.ServerId;
        NetSession.Token = s.Token;
        NetSession.Username = s.AccountId > 0 ? s.Name : null;
        NetSession.ResumeToken = s.ResumeToken;
        NetSession.ZoneHost = s.ZoneHost;
        NetSession.UdpPort = s.UdpPort;
        foreach (Side o in sides)
        {
            if (o.Agent != null) o.Agent.enabled = o == s;
            if (o.Gm != null && o.Gm.player != null) o.Player.enabled = o == s;
        }
    }

    void Frame(Side s)
    {
        Activate(s);
        s.Ctx.Drain();
        EngineLoop.Tick(Dt);
        Keep(s);
    }

    /// <summary>The client's session as its own code left it (login, drop) stays with it.</summary>
    static void Keep(Side s)
    {
        s.AccountId = NetSession.AccountId;
        s.ServerId = NetSession.ServerId;
        s.Token = NetSession.Token;
        s.ResumeToken = NetSession.ResumeToken;
        s.ZoneHost = NetSession.ZoneHost;
        s.UdpPort = NetSession.UdpPort;
    }

    /// <summary>Frames of every client in turn until cond holds (real time limit, the server is a real socket).</summary>
    bool Run(Func<bool> cond, float seconds = 5f, Side only = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(1);
            foreach (Side s in only != null ? new List<Side> { only } : new List<Side>(sides)) Frame(s);
            observe?.Invoke();
        }
        return true;
    }

    void Frames(int n) { for (int i = 0; i < n; i++) foreach (Side s in sides) Frame(s); }

    /// <summary>A client as the boot makes it: log in, new cloud save at (x, y) on the map, the map, the agent.</summary>
    Side Join(string name, float x, float y)
    {
        var s = new Side { Name = name };
        sides.Add(s);
        SynchronizationContext main = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(s.Ctx);
        s.Net = new GameObject("NetManager_" + name).AddComponent<NetManager>();
        SynchronizationContext.SetSynchronizationContext(main);
        s.Net.ServerHost = "127.0.0.1";
        s.Net.ServerPort = env.Server.Port;
        Activate(s);
        Task<LoginResult> login = s.Net.LoginAsync(name);
        Assert.True(Run(() => login.IsCompleted, 10f, s));
        Assert.NotNull(login.Result);
        RealtimeUdpClient.Start(NetSession.ZoneHost, NetSession.UdpPort, NetSession.ResumeToken);

        s.Account = s.AccountId;
        SaveManager.BindOnlineAccount(s.Account);
        SaveManager.New(-1);
        SavePlayer sp = SaveManager.GetSavePlayer();
        sp.locId = Map;
        sp.locX = x;
        sp.locY = y;
        SaveManager.EnterOnlineCloud(sp);
        s.Save = SaveManager.instance;

        // Each client has its own map root: the others' are out of sight while this one is made.
        foreach (Side o in sides) if (o.Gm != null) o.Gm.gameSceneRoot.SetActive(false);
        GmInstance.SetValue(null, null);
        s.Gm = new GameObject("GameManager_" + name).AddComponent<GameManager>();
        AgentInstance.SetValue(null, null);
        s.Agent = new GameObject("SameScreenAgent_" + name).AddComponent<SameScreenAgent>();
        s.Gm.EnterSaveLocation();
        foreach (Side o in sides) if (o.Gm != null) o.Gm.gameSceneRoot.SetActive(true);
        Activate(s);
        return s;
    }

    /// <summary>The avatar of `of` on viewer's screen (null when there is none).</summary>
    static Transform Avatar(Side viewer, Side of)
    {
        var c = (Transform)AgentContainer.GetValue(viewer.Agent);
        return c == null ? null : c.Find("Remote_" + of.Account);
    }

    static string SpriteOf(Transform avatar)
    {
        Sprite sp = avatar.GetChild(0).GetComponent<SpriteRenderer>().sprite;
        return sp != null ? sp.name : null;
    }

    static string PlateOf(Transform avatar)
    {
        TextMeshProUGUI t = avatar.GetComponentInChildren<HeadNamePlate>(true).nameText;
        return t != null ? t.text : null;
    }

    static bool At(Transform t, float x, float y)
    {
        return t != null && Mathf.Abs(t.position.x - x) < 1e-4f && Mathf.Abs(t.position.y - y) < 1e-4f;
    }

    /// <summary>The local player walks one cell with the joystick (in its own frames) until it stands still.</summary>
    void Walk(Side s, UnityEngine.UI.Button arrow)
    {
        Vector3 from = s.Player.targetPosition;
        Activate(s);
        arrow.onClick.Invoke();
        Frame(s);
        Assert.True(Run(() => s.Player.targetPosition != from && s.Player.transform.position == s.Player.targetPosition, 3f));
    }

    static MyJoystickController Pad { get { return InputManager.GetInstance().myJoystickController; } }

    /// <summary>Frames until viewer's avatar of `of` stands at (x, y); returns its positions, one per viewer frame.</summary>
    List<Vector3> Track(Side viewer, Side of, float x, float y)
    {
        List<Vector3> seen = Record(viewer, of);
        Assert.True(Run(() => At(Avatar(viewer, of), x, y), 6f));
        observe = null;
        return seen;
    }

    /// <summary>From now on, every new position of viewer's avatar of `of` (until observe is cleared).</summary>
    List<Vector3> Record(Side viewer, Side of)
    {
        var seen = new List<Vector3>();
        observe = () =>
        {
            Transform t = Avatar(viewer, of);
            if (t != null && (seen.Count == 0 || seen[seen.Count - 1] != t.position)) seen.Add(t.position);
        };
        observe();
        return seen;
    }

    // ---- same screen ----

    [Fact]
    public void TwoClients_SeeEachOther_Move_Vehicle_Skin_Drop_Offline()
    {
        Side a = Join("alice", 2.5f, 2.5f);
        Frames(10);   // alice has entered the map alone
        Side b = Join("bob", 8.5f, 8.5f);

        // bob enters where alice is: alice gets bob's avatar (push), bob gets alice's (enter reply)
        Assert.True(Run(() => At(Avatar(a, b), 8.5f, 8.5f) && At(Avatar(b, a), 2.5f, 2.5f)));
        Transform av = Avatar(b, a);
        Assert.True(av.gameObject.activeSelf);
        Assert.Equal("alice", PlateOf(av));
        Assert.Equal("bob", PlateOf(Avatar(a, b)));
        Assert.Equal("main1_down", SpriteOf(av));

        // alice changes skin: bob's avatar of alice wears it
        a.Save.savePlayer.actorSkinDic["main1"] = "main1_skin01";
        Activate(a);
        SameScreenAgent.NotifySkinChange();
        Assert.True(Run(() => SpriteOf(av) == "main1_skin01_down"));

        // alice gets into tank no5: bob's avatar turns into the tank
        a.Player.actorStat.tankId = "no5";
        Assert.True(Run(() => SpriteOf(av) == "no5_down"));

        // alice drives three cells right: bob's avatar follows over many frames, never a cell at once
        List<Vector3> path = Record(b, a);
        Walk(a, Pad.arrowRightBtn);
        Walk(a, Pad.arrowRightBtn);
        Walk(a, Pad.arrowRightBtn);
        Assert.Equal(new Vector3(5.5f, 2.5f, 0f), a.Player.targetPosition);
        Track(b, a, 5.5f, 2.5f);
        Assert.Equal(2.5f, path[0].x, 3);
        Assert.True(path.Count >= 12, "frames walked: " + path.Count);
        for (int i = 1; i < path.Count; i++)
        {
            Assert.True(Vector3.Distance(path[i - 1], path[i]) < 0.5f, "jump " + path[i - 1] + " -> " + path[i]);
            Assert.Equal(2.5f, path[i].y, 3);
        }
        Assert.StartsWith("no5_", SpriteOf(av));

        // alice's link drops (the server ends it): bob sees her marked as left, then gone;
        // alice, offline, no longer shows bob
        lock (env.Server.Sync) env.Server.LoggedIn().Find(x => x.AccountId == a.Account).Close();
        Assert.True(Run(() => PlateOf(av) == "alice（离开）"));
        Assert.Same(av, Avatar(b, a));
        Assert.True(Run(() => Avatar(b, a) == null && Avatar(a, b) == null));
        Assert.False(av);
        Assert.Equal(0, a.ServerId);
        foreach (Transform left in (Transform)AgentContainer.GetValue(a.Agent)) Assert.False(left);
    }

    // ---- rules the agent rests on ----

    /// <summary>Two clients on the map seeing each other: alice at (2.5, 2.5), bob at (8.5, 8.5).</summary>
    (Side, Side) Pair()
    {
        Side a = Join("alice", 2.5f, 2.5f);
        Side b = Join("bob", 8.5f, 8.5f);
        Assert.True(Run(() => At(Avatar(a, b), 8.5f, 8.5f) && At(Avatar(b, a), 2.5f, 2.5f)));
        return (a, b);
    }

    static void TpPoint(GameObject mapRoot, string name, float x, float y)
    {
        var tp = new GameObject(name);
        tp.transform.SetParent(mapRoot.transform, false);
        tp.transform.position = new Vector3(x, y, 0f);
    }

    [Fact]
    public void Teleport_EvenTwoCells_IsReportedAsEnter_OthersSnapInsteadOfWalking()
    {
        var (a, b) = Pair();
        TpPoint(a.Gm.gameSceneRoot, "tp1", 4.5f, 2.5f);
        Activate(a);
        a.Gm.OnTP(Map, "tp1", false);

        // a walk of two cells would pass through (3.5, 2.5); the re-enter places the avatar at once
        List<Vector3> path = Track(b, a, 4.5f, 2.5f);
        Assert.Equal(2, path.Count);
        Assert.Equal(2.5f, path[0].x, 3);
        // alice's own screen was rebuilt from the enter reply
        Assert.True(Run(() => At(Avatar(a, b), 8.5f, 8.5f)));

        // the next step is a normal move again: walked over frames
        List<Vector3> step = Record(b, a);
        Walk(a, Pad.arrowRightBtn);
        Track(b, a, 5.5f, 2.5f);
        Assert.Equal(4.5f, step[0].x, 3);
        Assert.True(step.Count > 3, string.Join(" ", step));
    }

    [Fact]
    public void MapChange_RemovesTheAvatarOnTheOldMap_SameMapShowsItAgain()
    {
        var (a, b) = Pair();
        var other = new GameObject("town_02");
        TpPoint(other, "east", 3.5f, 3.5f);
        TpPoint(other, "west", 6.5f, 3.5f);

        Activate(a);
        a.Gm.OnTP("town_02", "east", false);
        Assert.True(Run(() => Avatar(b, a) == null));
        Frames(10);
        Assert.Null(Avatar(a, b));

        Activate(b);
        b.Gm.OnTP("town_02", "west", false);
        Assert.True(Run(() => At(Avatar(a, b), 6.5f, 3.5f) && At(Avatar(b, a), 3.5f, 3.5f)));
    }

    [Fact]
    public void LiveUdpChannel_MovesGoByUdp_TcpOnlyAsKeepAliveEvery3s()
    {
        // the zone's UDP port: answers every datagram, keeps what it got
        using var zone = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        var got = new ConcurrentQueue<string>();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var r = await zone.ReceiveAsync();
                    got.Enqueue(System.Text.Encoding.UTF8.GetString(r.Buffer));
                    await zone.SendAsync(new byte[] { 1 }, 1, r.RemoteEndPoint);
                }
            }
            catch (Exception) { }
        });
        env.Server.UdpPort = ((System.Net.IPEndPoint)zone.Client.LocalEndPoint).Port;

        Side b = Join("bob", 8.5f, 8.5f);
        Side a = Join("alice", 2.5f, 2.5f);   // the channel is alice's (the last login)
        Assert.True(Run(() => At(Avatar(b, a), 2.5f, 2.5f) && got.Count >= 2));
        Thread.Sleep(100);   // the zone's answer to alice's hello is in: the channel is live
        Frames(50);   // more than 3 s of game time since start: the first move also goes by TCP

        Walk(a, Pad.arrowRightBtn);
        Assert.True(Run(() => At(Avatar(b, a), 3.5f, 2.5f)));
        Walk(a, Pad.arrowRightBtn);   // within 3 s of the last TCP move: UDP only, bob's screen is not told
        Frames(20);
        Assert.True(At(Avatar(b, a), 3.5f, 2.5f));
        Frames(50);
        Walk(a, Pad.arrowRightBtn);   // 3 s later: TCP again
        Assert.True(Run(() => At(Avatar(b, a), 5.5f, 2.5f)));

        var moves = new List<string>(got).FindAll(m => m.Contains("\"op\":13"));
        Assert.Equal(3, moves.Count);
        Assert.Contains("\"seq\":2", moves[1]);
        Assert.Contains("\"token\":\"" + a.ResumeToken + "\"", moves[1]);
    }
}
