// The example: does what the Unity player does for this game and nothing more. It passes the
// command-line settings on as PlayerPrefs, runs the [RuntimeInitializeOnLoadMethod] methods,
// puts the boot scene's scripts on GameObjects and runs frames until quit or --seconds.
//   --server-host 127.0.0.1 --server-port 19000 --cdn-root http://127.0.0.1:8000
//   --data <persistentDataPath folder> --user <account name> --seconds <run time>
//   --room <team room id>: once logged in, join that room (the team panel's part), so two players can meet
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HunterNet;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = Setup(args);
            bool stop = false;
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };
            EngineLoop.RunUntil(() =>
            {
                if (Room != null && NetSession.AccountId != 0)
                {
                    TeamBattleClient.JoinRoom(Room);
                    Room = null;
                }
                return stop || EngineLoop.IsQuitting;
            }, seconds);
            EngineLoop.Quit();
            return 0;
        }

        /// <summary>The team room to join once logged in (--room).</summary>
        public static string Room;

        /// <summary>Settings, start-up methods and the boot scene; returns the run time in seconds.</summary>
        public static float Setup(string[] args)
        {
            var opt = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                opt[args[i].TrimStart('-')] = args[i + 1];
            string Get(string key, string def) => opt.TryGetValue(key, out var v) ? v : def;

            // The data folder must be known before anything reads Application.persistentDataPath.
            if (opt.ContainsKey("data"))
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", opt["data"]);
            string cdn = Get("cdn-root", "http://127.0.0.1:8000");
            PlayerPrefs.SetString("server_host", Get("server-host", "127.0.0.1"));
            PlayerPrefs.SetInt("server_port", int.Parse(Get("server-port", NetManager.DefaultPort.ToString())));
            PlayerPrefs.SetString("cdn_root", cdn);
            PlayerPrefs.SetString("patch_root", cdn);
            PlayerPrefs.SetString("username", Get("user", "player"));
            PlayerPrefs.Save();
            Room = opt.ContainsKey("room") ? opt["room"] : null;

            RunInitializers(t => t != RuntimeInitializeLoadType.AfterSceneLoad);
            // The boot scene. Objects awake in this order; their Start runs on the first frame.
            new GameObject("NetManager").AddComponent<NetManager>();
            new GameObject("HotfixUpdatePanel").AddComponent<HotfixUpdatePanel>();
            // (other managers of the boot scene go here)
            new GameObject("GameBoot").AddComponent<GameBoot>();
            RunInitializers(t => t == RuntimeInitializeLoadType.AfterSceneLoad);

            return float.Parse(Get("seconds", "1e9"), System.Globalization.CultureInfo.InvariantCulture);
        }

        // Unity's order: SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad,
        // then the scene, then AfterSceneLoad.
        static void RunInitializers(Func<RuntimeInitializeLoadType, bool> which)
        {
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var methods = typeof(GameBoot).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null && which(x.a.loadType))
                .OrderBy(x => Array.IndexOf(order, x.a.loadType));
            foreach (var (m, _) in methods)
                m.Invoke(null, null);
        }
    }
}
