/*
 * Loads hot-update code once per run. Check waits on HotfixUpdater.Run, and a version above 0 with
 * bytes present is loaded into a fresh ILRuntime domain with CLR bindings. A load exception is
 * downgraded to version -1. Listeners then receive the version and note through OnHotfixFinished.
 */
using System;
using System.Collections;
using System.IO;
using ILRuntime.Runtime.CLRBinding;
using UnityEngine;

namespace HunterNet
{
    /// <summary>
    /// 热更代码这一路（A）：跑 HotfixUpdater.Run，拿到 DLL 就装进 ILRuntime 域并挂上 CLR 绑定，
    /// 然后通过 OnHotfixFinished(版本, 说明) 报告结果（版本 -1 = 没有热更）。
    /// </summary>
    public class HotfixBootstrap : MonoBehaviour
    {
        public static bool CheckFinished { get; private set; }
        public static event Action<int, string> OnHotfixFinished;
        /// <summary>装着热更 DLL 的域；没有热更时为 null。</summary>
        public static ILRuntime.Runtime.Enviorment.AppDomain Domain { get; private set; }

        private static HotfixBootstrap _runner;

        /// <summary>开始检查；已在检查或本场已检查过则不重复。</summary>
        public static void BeginCheck()
        {
            if (_runner != null) return;
            var go = new GameObject("HotfixBootstrap");
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<HotfixBootstrap>();
            _runner.StartCoroutine(_runner.Check());
        }

        private IEnumerator Check()
        {
            // Reset first, so Domain and CheckFinished only describe the result of this check.
            CheckFinished = false;
            Domain = null;
            int ver = -1;
            byte[] dll = null;
            string note = "";
            yield return HotfixUpdater.Run((v, b, n) => { ver = v; dll = b; note = n; });

            // Both conditions are required. A positive version with null bytes, or bytes with
            // version 0, is treated as "no hotfix" and only the note is logged.
            if (ver > 0 && dll != null)
            {
                try
                {
                    var domain = new ILRuntime.Runtime.Enviorment.AppDomain();
                    using (var ms = new MemoryStream(dll))
                        domain.LoadAssembly(ms);
                    CLRBindingUtils.Initialize(domain);
                    Domain = domain;
                    Debug.Log("[Hotfix] 热更代码 v" + ver + " 已加载：" + note);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Hotfix] 热更 DLL 加载失败: " + e.Message);
                    // A failed load is reported like "no hotfix" (-1), so callers need only one
                    // fallback path.
                    ver = -1;
                    note = "热更 DLL 加载失败";
                }
            }
            else
                Debug.Log("[Hotfix] " + note);

            // The flag is set before the event fires, so handlers and later pollers agree that
            // checking is over.
            CheckFinished = true;
            OnHotfixFinished?.Invoke(ver, note);
        }
    }
}
