/*
 * Runs the startup path end to end against local servers. Cdn serves a temp folder through
 * python3's http.server, and HeldCdn is an in-process socket server that holds back its replies.
 * Point aims both the hotfix and the resource root at one of them through PlayerPrefs. HotfixFiles
 * and AddRes build the version.json and manifest.json the updaters read, with md5 and size taken
 * from the bytes served. Coroutines run on a throwaway MonoBehaviour through Start, which returns
 * a completion probe for EngineLoop.RunUntil. The tests cover booting through Example.Program,
 * hotfix download and cache, resource download and checking, the update panel and start gate
 * timing, and the generated ILRuntime bindings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HunterNet;
using HunterRes;
using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.CLRBinding;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;
using TMPro;
using UnityEngine;
using Xunit;

// The boot, hotfix code update, resource update, update panel and start gate, CLR bindings.
[Collection("Engine")]
public class HotfixTests
{
    /// <summary>
    /// An empty component whose only use is to own coroutines.
    /// </summary>
    sealed class Host : MonoBehaviour { }

    /// <summary>
    /// Binding port 0 makes the OS pick a free loopback port, which is then released. A server can
    /// take it next, or, if nothing does, connections to it are refused.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Lowercase hex, the same form the manifests written below carry.
    /// </summary>
    static string Md5(byte[] b) { return Convert.ToHexString(MD5.HashData(b)).ToLowerInvariant(); }

    /// <summary>The CDN: python's http.server on 127.0.0.1 serving a temp folder.</summary>
    sealed class Cdn : IDisposable
    {
        /// <summary>
        /// A unique folder for each instance, so parallel or leftover servers never share files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "hunter-cdn-" + Guid.NewGuid().ToString("N"));
        readonly Process _proc;
        public readonly string Url;

        public Cdn(Dictionary<string, byte[]> files)
        {
            Directory.CreateDirectory(_dir);
            foreach (var kv in files)
            {
                string p = Path.Combine(_dir, kv.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, kv.Value);
            }
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // Output and error are redirected and drained with empty handlers, so the child never
            // blocks on a full pipe.
            var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { "-m", "http.server", "--bind", "127.0.0.1", port.ToString(), "--directory", _dir })
                psi.ArgumentList.Add(a);
            _proc = Process.Start(psi);
            _proc.OutputDataReceived += (s, e) => { };
            _proc.ErrorDataReceived += (s, e) => { };
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
            var sw = Stopwatch.StartNew();
            // Polls the port until python accepts a connection; after 10 s the SocketException is
            // rethrown and the constructor fails.
            while (true)
            {
                try { using (var c = new TcpClient()) c.Connect(IPAddress.Loopback, port); return; }
                catch (SocketException) { if (sw.Elapsed.TotalSeconds > 10) throw; Thread.Sleep(50); }
            }
        }

        public void Dispose()
        {
            // The server is killed and waited for before its folder is deleted; an IOException
            // during deletion is ignored.
            if (!_proc.HasExited) { _proc.Kill(); _proc.WaitForExit(); }
            _proc.Dispose();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }

    /// <summary>A loopback HTTP endpoint that answers its files only after Release() and never answers other paths.</summary>
    sealed class HeldCdn : IDisposable
    {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Set once by Release; from then on every held request for a known file is answered.
        /// </summary>
        readonly ManualResetEventSlim _release = new ManualResetEventSlim();
        /// <summary>
        /// Cancelled by Dispose, which frees every connection still being held.
        /// </summary>
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        readonly Dictionary<string, byte[]> _files;
        public readonly string Url;

        public HeldCdn(Dictionary<string, byte[]> files = null)
        {
            _files = files ?? new Dictionary<string, byte[]>();
            _listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The accept loop runs on a background thread and gives each client its own thread.
            // The loop ends when Dispose stops the listener and AcceptTcpClient throws.
            new Thread(() =>
            {
                try { while (true) { TcpClient c = _listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Release() { _release.Set(); }

        void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    NetworkStream s = c.GetStream();
                    // Reads the request head one byte at a time up to the blank line; the second
                    // space-separated token is the path.
                    var head = new StringBuilder();
                    var one = new byte[1];
                    while (!head.ToString().EndsWith("\r\n\r\n") && s.Read(one, 0, 1) == 1) head.Append((char)one[0]);
                    string[] parts = head.ToString().Split(' ');
                    byte[] body;
                    // A path not in the table is held open until Dispose and then closed without
                    // any reply.
                    if (parts.Length < 2 || !_files.TryGetValue(parts[1].TrimStart('/'), out body)) { _stop.Token.WaitHandle.WaitOne(); return; }
                    // A known file waits for Release or Dispose, then gets a 200 with
                    // Content-Length and Connection: close.
                    WaitHandle.WaitAny(new[] { _release.WaitHandle, _stop.Token.WaitHandle });
                    s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                    s.Write(body);
                }
                catch (Exception) { }
            }
        }

        public void Dispose() { _stop.Cancel(); _listener.Stop(); }
    }

    // Both CDN settings (hotfix patch root and resource root) at one place.
    static void Point(string url)
    {
        // Sets both keys so that hotfix checks and resource updates reach the same server.
        PlayerPrefs.SetString("cdn_root", url);
        PlayerPrefs.SetString("patch_root", url);
    }

    static Dictionary<string, byte[]> HotfixFiles(byte[] dll, int codeVersion, string md5 = null)
    {
        var files = new Dictionary<string, byte[]>();
        // Without a dll the manifest has no files at that codeVersion. With a dll it has a single
        // entry, for example hotfix_v2.dll for version 2, carrying the given md5 or else the real
        // one.
        var m = new HotfixManifest { appVersion = "1.0", codeVersion = codeVersion, files = new HotfixFileEntry[0] };
        if (dll != null)
        {
            files["hotfix_v" + codeVersion + ".dll"] = dll;
            m.files = new[] { new HotfixFileEntry { path = "hotfix_v" + codeVersion + ".dll", md5 = md5 ?? Md5(dll), size = dll.Length, codeVersion = codeVersion } };
        }
        files["version.json"] = Encoding.UTF8.GetBytes(JsonUtility.ToJson(m));
        return files;
    }

    /// <summary>
    /// Stores each entry's bytes under its path and writes manifest.json at resVersion 1, with size
    /// and md5 taken from those bytes. If a caller overwrites a file afterwards, the manifest keeps
    /// the old md5.
    /// </summary>
    static Dictionary<string, byte[]> AddRes(Dictionary<string, byte[]> files, params (string location, string path, string content)[] entries)
    {
        var list = entries.Select(e =>
        {
            byte[] b = Encoding.UTF8.GetBytes(e.content);
            files[e.path] = b;
            return new ResFileEntry { location = e.location, path = e.path, size = b.Length, md5 = Md5(b) };
        }).ToArray();
        files["manifest.json"] = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new ResManifest { resVersion = 1, files = list }));
        return files;
    }

    /// <summary>
    /// Yields the inner enumerator so that Unity runs it as a nested coroutine, then signals
    /// completion.
    /// </summary>
    static IEnumerator Then(IEnumerator r, Action done) { yield return r; done(); }

    /// <summary>
    /// Starts the coroutine on a new host object and returns a probe that turns true once the
    /// coroutine has ended.
    /// </summary>
    static Func<bool> Start(IEnumerator r)
    {
        bool done = false;
        new GameObject("TestHost").AddComponent<Host>().StartCoroutine(Then(r, () => done = true));
        return () => done;
    }

    /// <summary>
    /// Returns what HotfixUpdater.Run passed to its callback: version, dll bytes and note. It stays
    /// (0, null, null) if the callback never ran within 30 s.
    /// </summary>
    static (int ver, byte[] dll, string note) RunUpdater()
    {
        (int, byte[], string) res = (0, null, null);
        Assert.True(EngineLoop.RunUntil(Start(HotfixUpdater.Run((v, b, n) => res = (v, b, n))), 30));
        return res;
    }

    // What the player does at start for CLRBindings' [RuntimeInitializeOnLoadMethod].
    static void RegisterBindings()
    {
        // Calls the private static registration method by reflection, the same one the player
        // start attribute would trigger.
        typeof(HotfixUpdater).Assembly.GetType("ILRuntime.Runtime.Generated.CLRBindings")
            .GetMethod("RegisterBindingAction", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
    }

    /// <summary>
    /// Serves the bytes of the assembly that defines CLRBindingUtils, so loading it must bring in
    /// that type.
    /// </summary>
    static byte[] SampleDll() { return File.ReadAllBytes(typeof(CLRBindingUtils).Assembly.Location); }

    // ---- boot ----

    [Fact]
    public void Boot_FromTheExample_PassesTheGateAndLogsIn()
    {
        using var env = new TestEnv();
        // No hotfix dll (codeVersion 0) and one resource file, so the hotfix check and the
        // resource update both have something to finish on.
        using var cdn = new Cdn(AddRes(HotfixFiles(null, 0), ("story_intro", "text/story_intro.txt", "序章")));
        Example.Program.Setup(new[] { "--server-host", "127.0.0.1", "--server-port", env.Server.Port.ToString(),
            "--cdn-root", cdn.Url, "--data", env.DataPath, "--user", "hunter1" });

        // The login is done once NetSession carries the user name passed in; the checks below find
        // the gate, resources and panel already settled at that point.
        Assert.True(EngineLoop.RunUntil(() => NetSession.Username == "hunter1", 30));
        Assert.True(NetSession.AccountId > 0);
        Assert.True(HotfixBootstrap.CheckFinished);
        Assert.True(AssetService.Ready);
        Assert.True(HotfixUpdatePanel.IsClosed);
        // then the cloud pull (new account: a new save in cloud mode) and the map
        Assert.True(EngineLoop.RunUntil(() => GameManager.GetInstance() != null && GameManager.GetInstance().player != null, 30));
        Assert.True(SaveManager.OnlineMode);
        // town_01 is where this new account's save places the player.
        Assert.Equal("town_01", GameManager.GetInstance().activeGameSceneId);
    }

    [Fact]
    public void Boot_ServerDown_GoesOnOfflineWithTheFirstLocalSave()
    {
        using var env = new TestEnv(server: false);
        // Slot 1 gets one level-5 actor at tower_01 and is saved. Clearing the instance then
        // forces the boot to read the save back from disk.
        SaveManager.New(1);
        SaveManager.GetSavePlayer().actors.Add(new ActorStat("main1", 5));
        SaveManager.GetSavePlayer().locId = "tower_01";
        SaveManager.Save();
        SaveManager.instance = null;
        // One free port for both the server and the CDN: nothing listens there, so both
        // connections fail.
        string down = FreePort().ToString();
        Example.Program.Setup(new[] { "--server-port", down, "--cdn-root", "http://127.0.0.1:" + down, "--data", env.DataPath });

        Assert.True(EngineLoop.RunUntil(() => GameManager.GetInstance() != null && GameManager.GetInstance().player != null, 30));
        Assert.False(SaveManager.OnlineMode);
        // The local save loaded is slot 1, the only one written.
        Assert.Equal(1, SaveManager.instance.saveIndex);
        Assert.Equal(5, SaveManager.GetSavePlayer().actors[0].level);
        Assert.Equal("tower_01", GameManager.GetInstance().activeGameSceneId);
    }

    // ---- hotfix code update ----

    [Fact]
    public void Hotfix_DownloadsChecksCachesAndLoads_ThenUsesTheCacheWhenTheCdnIsDown()
    {
        using var env = new TestEnv(server: false);
        // Bindings are registered before the dll loads, so the loaded domain carries the
        // redirections checked below.
        RegisterBindings();
        byte[] dll = SampleDll();
        var reports = new List<(int ver, string note)>();
        Action<int, string> onDone = (v, n) => reports.Add((v, n));
        // The event is static, so the finally block unsubscribes it for the next test.
        HotfixBootstrap.OnHotfixFinished += onDone;
        try
        {
            // The CDN lives only inside this block, so the later RunUpdater call finds it gone.
            using (var cdn = new Cdn(HotfixFiles(dll, 2)))
            {
                Point(cdn.Url);
                HotfixBootstrap.BeginCheck();
                Assert.True(EngineLoop.RunUntil(() => HotfixBootstrap.CheckFinished, 30));
            }
            Assert.Equal(2, reports.Single().ver);
            Assert.Contains("已下载 v2", reports[0].note);
            Assert.True(HotfixBootstrap.Domain.LoadedTypes.ContainsKey(typeof(CLRBindingUtils).FullName));
            Assert.Contains(typeof(HotfixUpdater).GetMethod("get_CdnRoot"), HotfixBootstrap.Domain.RedirectMap.Keys);
            // The downloaded dll is cached at hotfix/current.dll, and its version goes to
            // PlayerPrefs.
            Assert.Equal(dll, File.ReadAllBytes(Path.Combine(env.DataPath, "hotfix", "current.dll")));
            Assert.Equal(2, PlayerPrefs.GetInt("hotfix_version"));

            // With the CDN down the updater falls back to the cached dll and version 2.
            var r = RunUpdater();
            Assert.Equal(2, r.ver);
            Assert.Equal(dll, r.dll);
            Assert.Contains("CDN 不可达，使用本地缓存", r.note);
        }
        finally { HotfixBootstrap.OnHotfixFinished -= onDone; }
    }

    [Fact]
    public void Hotfix_RefusesAWrongMd5_AndWithNeitherCdnNorCacheReportsMinusOne()
    {
        using var env = new TestEnv(server: false);
        // The manifest's md5 is a fixed string in place of the dll's hash, and the check is
        // expected to fail.
        using (var cdn = new Cdn(HotfixFiles(SampleDll(), 2, md5: new string('0', 32))))
        {
            Point(cdn.Url);
            var bad = RunUpdater();
            Assert.Equal(-1, bad.ver);
            Assert.Null(bad.dll);
            Assert.Contains("校验失败", bad.note);
        }
        // A failed check leaves no cached dll.
        Assert.False(File.Exists(Path.Combine(env.DataPath, "hotfix", "current.dll")));

        // Second run with the CDN disposed and no cache, so the version reported is -1.
        var none = RunUpdater();
        Assert.Equal(-1, none.ver);
        Assert.Contains("无本地热更缓存", none.note);
    }

    // ---- resource update ----

    [Fact]
    public void Resources_DownloadWithProgressInBytes_ThenListedLocationsAreHot()
    {
        using var env = new TestEnv(server: false);
        var files = AddRes(new Dictionary<string, byte[]>(),
            ("story_intro", "text/story_intro.txt", "很久以前，荒野上有一群猎人。"),
            ("en_0001", "prefab/en_0001.json", "{\"components\":[{\"type\":\"EnemyConfig\",\"json\":\"{\\\"id\\\":\\\"en_0001\\\",\\\"hpMax\\\":4000}\"}]}"));
        // Progress is measured in bytes of the listed files; manifest.json does not count.
        long total = files.Where(kv => kv.Key != "manifest.json").Sum(kv => (long)kv.Value.Length);
        var progress = new List<(long cur, long total)>();
        bool? ok = null;
        Action<long, long> onProgress = (c, t) => progress.Add((c, t));
        Action<bool, string> onFinished = (o, m) => ok = o;
        AssetService.OnDownloadProgress += onProgress;
        AssetService.OnUpdateFinished += onFinished;
        try
        {
            using var cdn = new Cdn(files);
            Point(cdn.Url);
            AssetBootstrapper.Begin();
            Assert.True(EngineLoop.RunUntil(() => ok != null, 30));
            Assert.True(ok);
            Assert.True(AssetService.Ready);
            // Progress starts at (0, total), ends at (total, total) and never goes down in
            // between.
            Assert.Equal((0L, total), progress.First());
            Assert.Equal((total, total), progress.Last());
            Assert.True(progress.Zip(progress.Skip(1), (a, b) => b.cur >= a.cur).All(x => x));
            Assert.True(HotRes.ExistsInHot("story_intro"));
            Assert.False(HotRes.ExistsInHot("story_missing"));
            Assert.Equal("很久以前，荒野上有一群猎人。", AssetService.LoadAssetSync<TextAsset>("story_intro").text);
            // An enemy in both the hot files and the built-in table comes hot; one only built in still comes.
            Assert.Equal(4000, HotRes.LoadEnemyConfig("en_0001").hpMax);
            // en_0002 exists only in the built-in table, with hpMax 60.
            Assert.Equal(60, HotRes.LoadEnemyConfig("en_0002").hpMax);

            // Run again: every file is already here with the right md5, nothing is downloaded.
            progress.Clear();
            Assert.True(EngineLoop.RunUntil(Start(AssetService.RunUpdate()), 30));
            // A single (0, 0) report when there is nothing to fetch.
            Assert.Equal((0L, 0L), progress.Single());
        }
        finally
        {
            AssetService.OnDownloadProgress -= onProgress;
            AssetService.OnUpdateFinished -= onFinished;
        }
    }

    [Fact]
    public void Resources_UnreachableCdnOrABadFile_EndsWithOnUpdateFinishedFalse()
    {
        using var env = new TestEnv(server: false);
        var ends = new List<(bool ok, string msg)>();
        Action<bool, string> onFinished = (o, m) => ends.Add((o, m));
        AssetService.OnUpdateFinished += onFinished;
        try
        {
            // A free port with nothing listening, so the manifest request fails.
            Point("http://127.0.0.1:" + FreePort());
            AssetBootstrapper.Begin();
            Assert.True(EngineLoop.RunUntil(() => ends.Count == 1, 30));
            Assert.False(ends[0].ok);
            Assert.Contains("无法获取资源清单", ends[0].msg);
            Assert.False(HotRes.ExistsInHot("story_intro"));

            var files = AddRes(new Dictionary<string, byte[]>(), ("story_intro", "text/story_intro.txt", "序章"));
            // The manifest's md5 was taken from the first content; replacing the served bytes
            // makes the file fail its check.
            files["text/story_intro.txt"] = Encoding.UTF8.GetBytes("被改过的");
            using var cdn = new Cdn(files);
            Point(cdn.Url);
            Assert.True(EngineLoop.RunUntil(Start(AssetService.RunUpdate()), 30));
            Assert.False(ends[1].ok);
            Assert.Contains("资源校验失败", ends[1].msg);
            // A failed update leaves the assets marked not ready.
            Assert.False(AssetService.Ready);
        }
        finally { AssetService.OnUpdateFinished -= onFinished; }
    }

    // ---- update panel and start gate ----

    [Fact]
    public void Gate_PanelGoesFromCheckingToDoneAndCloses_ThenTheGatePasses()
    {
        using var env = new TestEnv(server: false);
        using var cdn = new Cdn(AddRes(HotfixFiles(null, 0), ("story_intro", "text/story_intro.txt", "序章")));
        Point(cdn.Url);
        var panel = new GameObject("HotfixUpdatePanel").AddComponent<HotfixUpdatePanel>();
        // One zero-time engine tick runs before the panel's child objects are looked up.
        EngineLoop.Tick(0f);
        var title = panel.transform.Find("HotfixUpdateCanvas/Panel/Box/Title").GetComponent<TextMeshProUGUI>();
        var seen = new List<string>();
        var passed = Start(HotfixStartupGate.WaitGate());
        Assert.False(HotfixUpdatePanel.IsClosed);

        // Records each new title text seen between ticks until the gate passes, so the first and
        // the last text can be checked.
        Assert.True(EngineLoop.RunUntil(() =>
        {
            if (seen.LastOrDefault() != title.text) seen.Add(title.text);
            return passed();
        }, 30));
        Assert.Equal("正在检查更新...", seen[0]);
        Assert.Equal("当前已是最新版本", seen.Last());
        Assert.True(HotfixUpdatePanel.IsClosed);
        Assert.True(HotfixUpdatePanel.GateSucceeded);
    }

    [Fact]
    public void Gate_ResourcesFail_PanelShowsWhyAndRetry_GatePassesWhenItCloses()
    {
        using var env = new TestEnv(server: false);
        Point("http://127.0.0.1:" + FreePort());
        var panel = new GameObject("HotfixUpdatePanel").AddComponent<HotfixUpdatePanel>();
        EngineLoop.Tick(0f);
        var box = panel.transform.Find("HotfixUpdateCanvas/Panel/Box");
        var passed = Start(HotfixStartupGate.WaitGate());
        // Waits until the panel reports that both paths have ended.
        Assert.True(EngineLoop.RunUntil(() => HotfixUpdatePanel.IsSettled, 30));

        // One more second: the gate still holds while the panel shows the failure title and Retry.
        EngineLoop.RunFor(1f);
        Assert.False(passed());
        Assert.False(HotfixUpdatePanel.IsClosed);
        Assert.Equal("资源更新失败", box.Find("Title").GetComponent<TextMeshProUGUI>().text);
        Assert.True(box.Find("Retry").gameObject.activeSelf);
        // Within 4.5 s more the panel closes, and its closing lets the gate pass.
        EngineLoop.RunFor(4.5f);
        Assert.True(passed());
        Assert.True(HotfixUpdatePanel.IsClosed);
    }

    [Fact]
    public void Gate_PassesAtItsDeadline_WhenNeitherPathEnds()
    {
        using var env = new TestEnv(server: false);
        using var held = new HeldCdn();
        Point(held.Url);
        new GameObject("HotfixUpdatePanel").AddComponent<HotfixUpdatePanel>();
        EngineLoop.Tick(0f);
        // A 2 s deadline. HeldCdn without files never answers, so neither path can end before it.
        var passed = Start(HotfixStartupGate.WaitGate(2f));

        EngineLoop.RunFor(1.9f);
        Assert.False(passed());
        Assert.False(HotfixUpdatePanel.IsClosed);
        EngineLoop.RunFor(0.2f);
        Assert.True(passed());
        // The gate has passed while the hotfix check is still unfinished.
        Assert.False(HotfixBootstrap.CheckFinished);
        Assert.True(HotfixUpdatePanel.IsClosed);
    }

    [Fact]
    public void Gate_WaitsLonger_WhileDownloadedBytesGrow()
    {
        using var env = new TestEnv(server: false);
        // Resources answer when released; version.json never does, so the gate cannot settle.
        using var held = new HeldCdn(AddRes(new Dictionary<string, byte[]>(), ("story_intro", "text/story_intro.txt", "序章")));
        Point(held.Url);
        new GameObject("HotfixUpdatePanel").AddComponent<HotfixUpdatePanel>();
        EngineLoop.Tick(0f);
        var passed = Start(HotfixStartupGate.WaitGate(2f));

        // 1.5 s in, with nothing released, no bytes have arrived.
        EngineLoop.RunFor(1.5f);
        Assert.Equal(0, HotfixUpdatePanel.DownloadedBytes);
        held.Release();
        var sw = Stopwatch.StartNew();
        // Replies come in on a socket thread, so this loop sleeps in real time and ticks with zero
        // time until the byte count moves, for up to 20 s.
        while (HotfixUpdatePanel.DownloadedBytes == 0 && sw.Elapsed.TotalSeconds < 20) { Thread.Sleep(5); EngineLoop.Tick(0f); }
        Assert.True(HotfixUpdatePanel.DownloadedBytes > 0);

        EngineLoop.RunFor(1.0f);     // past the first deadline (2 s)
        Assert.False(passed());
        EngineLoop.RunFor(1.2f);     // past the deadline moved to 1.5 s + 2 s
        Assert.True(passed());
    }

    // ---- CLR bindings ----

    [Fact]
    public unsafe void Bindings_RedirectionsAndFieldAccessors_ReachTheRealMembers()
    {
        using var env = new TestEnv(server: false);
        RegisterBindings();
        // A bare ILRuntime domain with no scripts loaded; CLRBindingUtils.Initialize registers the
        // generated bindings on it.
        var app = new ILRuntime.Runtime.Enviorment.AppDomain();
        CLRBindingUtils.Initialize(app);
        using var intp = new ILIntepreter(app);
        var mStack = intp.ManagedStack;

        PlayerPrefs.SetString("cdn_root", "http://127.0.0.1:1/res");
        // Invokes the generated binding for the static getter; the return value sits just below
        // the returned stack pointer.
        StackObject* esp = new CLRMethod(typeof(HotfixUpdater).GetMethod("get_CdnRoot"), app).Invoke(intp, intp.StackBase, mStack);
        Assert.Equal("http://127.0.0.1:1/res", StackObject.ToObject(esp - 1, app, mStack));
        // The managed stack is cleared between calls, so the object slots left by one call do not
        // carry over to the next.
        mStack.Clear();

        var nm = new GameObject("NetManager").AddComponent<NetManager>();
        esp = new CLRMethod(typeof(NetManager).GetMethod("get_Instance"), app).Invoke(intp, intp.StackBase, mStack);
        Assert.Same(nm, StackObject.ToObject(esp - 1, app, mStack));
        // get_Connected takes its instance from the NetManager the last call pushed. It pops that
        // instance and pushes the bool as Integer 0 at the stack base, leaving esp one slot above
        // and the managed stack empty.
        esp = new CLRMethod(typeof(NetManager).GetMethod("get_Connected"), app).Invoke(intp, esp, mStack);
        Assert.True(esp == intp.StackBase + 1);
        Assert.Equal(ObjectTypes.Integer, intp.StackBase->ObjectType);
        Assert.Equal(0, intp.StackBase->Value);
        Assert.Empty(mStack);

        // Every registered getter reads, and every setter and stack binding writes, its own field.
        object Sample(Type t, int k)
        {
            // Two distinct values for each type: k = 1 and k = 2 differ for string, int, long and
            // bool, and give arrays of length 1 and 2. Other types get a new default instance.
            if (t == typeof(string)) return "v" + k;
            if (t == typeof(int)) return 10 + k;
            if (t == typeof(long)) return (1L << 40) + k;
            if (t == typeof(bool)) return k == 1;
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), k);
            return Activator.CreateInstance(t);
        }
        Assert.Contains(typeof(NetMsg).GetField("code"), app.FieldGetterMap.Keys);
        Assert.Contains(typeof(NetManager).GetField("ServerPort"), app.FieldBindingMap.Keys);
        foreach (FieldInfo f in app.FieldGetterMap.Keys)
        {
            string name = f.DeclaringType.Name + "." + f.Name;
            // Static fields need no target. NetManager fields use the instance made above, other
            // components a new one, and plain types a new instance.
            object target = f.IsStatic ? null
                : typeof(Component).IsAssignableFrom(f.DeclaringType) ? (f.DeclaringType == typeof(NetManager) ? nm : new GameObject().AddComponent(f.DeclaringType))
                : Activator.CreateInstance(f.DeclaringType);
            // The original value is restored in finally, so shared statics such as ServerPort are
            // left as they were found.
            object saved = f.GetValue(target);
            object a = Sample(f.FieldType, 1), b = Sample(f.FieldType, 2);
            try
            {
                // Reflection writes the field and the getter has to read the same value; then the
                // setter writes and reflection has to read it back.
                f.SetValue(target, a);
                Assert.True(Equals(a, app.FieldGetterMap[f](ref target)), name);
                app.FieldSetterMap[f](ref target, b);
                Assert.True(Equals(b, f.GetValue(target)), name);
                // For stack bindings, the first delegate pushes the field value and CheckCLRTypes
                // turns the stack form back into the field type. The second delegate pops the
                // pushed value into the field.
                if (app.FieldBindingMap.TryGetValue(f, out var pair))
                {
                    esp = pair.Key(ref target, intp, intp.StackBase, mStack);
                    Assert.True(Equals(b, f.FieldType.CheckCLRTypes(StackObject.ToObject(esp - 1, app, mStack))), name);
                    mStack.Clear();
                    ILIntepreter.PushObject(intp.StackBase, mStack, a);
                    pair.Value(ref target, intp, intp.StackBase, mStack);
                    Assert.True(Equals(a, f.GetValue(target)), name);
                    mStack.Clear();
                }
            }
            finally { f.SetValue(target, saved); }
        }
    }
}
