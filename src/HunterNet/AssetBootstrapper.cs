/*
 * Starts the resource-update coroutine on a GameObject that survives scene loads. The static
 * _runner guard makes later Begin calls no-ops, even after the update has finished.
 */
using HunterRes;
using UnityEngine;

namespace HunterNet
{
    /// <summary>资源更新这一路（B）：在常驻物体上跑 AssetService.RunUpdate。</summary>
    public class AssetBootstrapper : MonoBehaviour
    {
        private static AssetBootstrapper _runner;

        /// <summary>开始资源更新；已在更新或本场已更新过则不重复。</summary>
        public static void Begin()
        {
            if (_runner != null) return;
            var go = new GameObject("AssetBootstrapper");
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<AssetBootstrapper>();
            _runner.StartCoroutine(AssetService.RunUpdate());
        }
    }
}
