/*
 * Brings local hot-update files in line with the CDN manifest, then serves loads from them.
 * RunUpdate, a coroutine, fetches manifest.json, skips files whose local size and MD5 already
 * match, downloads and verifies the rest into the res folder, and only after every file succeeds
 * swaps in the new location table, empties the persistent cache and sets Ready. Any failure ends
 * through Finish with Ready left false, so location lookups fail and the loaders return null.
 * LoadAssetPersistent adds a cache keyed by type and location on top of LoadAssetSync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HunterNet;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HunterRes
{
    [Serializable]
    public class ResManifest
    {
        public int resVersion;
        public ResFileEntry[] files;
    }

    /// <summary>清单里的一个资源文件：location 是加载用的地址，path 是 CDN 上的相对路径。</summary>
    [Serializable]
    public class ResFileEntry
    {
        public string location;
        public string path;
        public long size;
        public string md5;
    }

    /// <summary>
    /// 热更资源：从 CDN 根目录拉 manifest.json，把新的或变了的文件下载到 persistentDataPath/res，
    /// 全部就绪后 Ready，之后按地址加载热资源（TextAsset / Sprite / 预制体 GameObject）。
    /// 预制体文件是 JSON：{"name":..,"components":[{"type":"EnemyConfig","json":"{字段}"}]}。
    /// </summary>
    public static class AssetService
    {
        /// <summary>
        /// Cleared at the start of each RunUpdate and set only after a complete, verified run, so a
        /// failed or in-progress update disables every hot load.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>下载进度（已下载字节, 需下载总字节）；没有要下载的为 0/0。</summary>
        public static event Action<long, long> OnDownloadProgress;
        /// <summary>资源更新结束（成功与否, 说明）。</summary>
        public static event Action<bool, string> OnUpdateFinished;

        /// <summary>
        /// Location to manifest entry for the last successful update; it is replaced as a whole,
        /// never edited in place.
        /// </summary>
        private static Dictionary<string, ResFileEntry> _hot = new Dictionary<string, ResFileEntry>();
        /// <summary>
        /// Cache for LoadAssetPersistent keyed "TypeName:location"; guarded by locking on itself
        /// and emptied whenever a new manifest takes effect.
        /// </summary>
        private static readonly Dictionary<string, Object> _persistent = new Dictionary<string, Object>();

        private static string ResDir => Path.Combine(Application.persistentDataPath, "res");

        [Serializable]
        private class PrefabFile
        {
            public string name;
            public PrefabComponent[] components;
        }

        [Serializable]
        private class PrefabComponent
        {
            public string type;
            public string json;
        }

        public static IEnumerator RunUpdate(float timeoutSec = 8f)
        {
            Ready = false;
            string root = HotfixUpdater.CdnRoot;
            string manifestJson = null;
            using (var req = UnityWebRequest.Get(root + "/manifest.json"))
            {
                // The cast truncates, so 8.5 seconds becomes 8; file downloads below get twice the
                // value, 16 seconds by default.
                req.timeout = (int)timeoutSec;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    manifestJson = req.downloadHandler.text;
                else
                {
                    Finish(false, "无法获取资源清单：" + req.error);
                    yield break;
                }
            }

            ResManifest manifest = null;
            try { manifest = JsonUtility.FromJson<ResManifest>(manifestJson); }
            catch (Exception e) { Debug.LogWarning("[Res] 资源清单解析失败: " + e.Message); }
            // A manifest that fails to parse or has no files array ends the update without
            // touching the current table.
            if (manifest == null || manifest.files == null)
            {
                Finish(false, "资源清单无效");
                yield break;
            }

            // 本地已有且大小、md5 一致的文件不再下载
            var todo = new List<ResFileEntry>();
            long total = 0;
            foreach (var f in manifest.files)
            {
                if (f == null || string.IsNullOrEmpty(f.location) || string.IsNullOrEmpty(f.path)) continue;
                string local = LocalPath(f);
                // A path that resolves outside the res folder, such as "../x", aborts the whole
                // update rather than skipping that one entry.
                if (local == null)
                {
                    Finish(false, "资源路径非法：" + f.path);
                    yield break;
                }
                // Size is compared first so a file is only read and hashed when lengths match;
                // Md5Hex yields lowercase hex and the comparison is ordinal, so the manifest's md5
                // must be lowercase to count as a match.
                if (File.Exists(local) && new FileInfo(local).Length == f.size && Md5Hex(File.ReadAllBytes(local)) == f.md5)
                    continue;
                todo.Add(f);
                total += f.size;
            }

            long done = 0;
            OnDownloadProgress?.Invoke(0, total);
            foreach (var f in todo)
            {
                byte[] bytes = null;
                using (var req = UnityWebRequest.Get(root + "/" + f.path))
                {
                    req.timeout = (int)(timeoutSec * 2f);
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                    {
                        OnDownloadProgress?.Invoke(done + (long)req.downloadedBytes, total);
                        yield return null;
                    }
                    if (req.result == UnityWebRequest.Result.Success)
                        bytes = req.downloadHandler.data;
                    else
                    {
                        Finish(false, "下载资源失败：" + f.path + "（" + req.error + "）");
                        yield break;
                    }
                }
                // Length and hash are checked before writing, so a truncated or corrupted download
                // never replaces the local file; files written earlier in this run stay on disk.
                if (bytes == null || bytes.Length != f.size || Md5Hex(bytes) != f.md5)
                {
                    Finish(false, "资源校验失败：" + f.path);
                    yield break;
                }
                string local = LocalPath(f);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllBytes(local, bytes);
                done += f.size;
                OnDownloadProgress?.Invoke(done, total);
            }

            // Built from the full manifest, not just the downloaded files; when two entries share
            // a location, the later one wins.
            var hot = new Dictionary<string, ResFileEntry>();
            foreach (var f in manifest.files)
                if (f != null && !string.IsNullOrEmpty(f.location) && !string.IsNullOrEmpty(f.path))
                    hot[f.location] = f;
            _hot = hot;
            // Cleared after the swap so persistent objects loaded from older files are not
            // returned for the new version.
            lock (_persistent) _persistent.Clear();
            Ready = true;
            Finish(true, todo.Count > 0
                ? "资源已更新 v" + manifest.resVersion + "（" + todo.Count + " 个文件）"
                : "资源已是最新 v" + manifest.resVersion);
        }

        private static void Finish(bool ok, string msg)
        {
            if (ok) Debug.Log("[Res] " + msg);
            else Debug.LogWarning("[Res] " + msg);
            OnUpdateFinished?.Invoke(ok, msg);
        }

        /// <summary>该地址是否在当前热更清单里；未就绪时为 false，不抛异常。</summary>
        public static bool IsLocationValidSafe(string location)
        {
            return Ready && !string.IsNullOrEmpty(location) && _hot.ContainsKey(location);
        }

        /// <summary>加载热资源；不在清单里或类型不支持时返回 null（调用方再退回内置资源）。</summary>
        public static T LoadAssetSync<T>(string location) where T : Object
        {
            if (!IsLocationValidSafe(location)) return null;
            try
            {
                string file = LocalPath(_hot[location]);
                if (typeof(T) == typeof(TextAsset))
                    return new TextAsset(File.ReadAllText(file)) { name = location } as T;
                if (typeof(T) == typeof(Sprite))
                {
                    // 引擎替身不解码图片：贴图只是占位
                    var sp = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
                    sp.name = location;
                    return sp as T;
                }
                if (typeof(T) == typeof(GameObject))
                    return BuildPrefab(location, File.ReadAllText(file)) as T;
            }
            catch (Exception e) { Debug.LogWarning("[Res] 加载热资源失败 " + location + ": " + e.Message); }
            return null;
        }

        /// <summary>同 LoadAssetSync，但加载结果常驻，重复加载返回同一个对象。</summary>
        public static T LoadAssetPersistent<T>(string location) where T : Object
        {
            string key = typeof(T).Name + ":" + location;
            lock (_persistent)
            {
                Object cached;
                // The second check uses Unity's null test, so a destroyed cached object is
                // reloaded instead of returned.
                if (_persistent.TryGetValue(key, out cached) && cached != null) return cached as T;
            }
            // Loading happens outside the lock; a failed load returns null and is not cached, so
            // the next call tries again.
            T asset = LoadAssetSync<T>(location);
            if (asset != null)
                lock (_persistent) _persistent[key] = asset;
            return asset;
        }

        // 预制体：建一个不激活的模板物体，按 JSON 挂组件并填字段
        private static GameObject BuildPrefab(string location, string json)
        {
            var pf = JsonUtility.FromJson<PrefabFile>(json);
            var go = new GameObject(string.IsNullOrEmpty(pf.name) ? location : pf.name);
            // Because the template is inactive, the added components' Awake and OnEnable do not
            // run while their fields are still being filled.
            go.SetActive(false);
            if (pf.components != null)
                foreach (var c in pf.components)
                {
                    // The name is tried as a full type name in this assembly first, then with a
                    // "UnityEngine." prefix in the engine assembly, so "SpriteRenderer" is tried
                    // as "UnityEngine.SpriteRenderer"; names found in neither are skipped.
                    Type componentType = typeof(AssetService).Assembly.GetType(c.type) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + c.type);
                    if (componentType == null) continue;
                    var comp = go.AddComponent(componentType);
                    if (!string.IsNullOrEmpty(c.json))
                        JsonUtility.FromJsonOverwrite(c.json, comp);
                }
            return go;
        }

        private static string LocalPath(ResFileEntry f)
        {
            // The trailing separator makes the prefix test reject sibling folders such as res2
            // that merely start with the same text.
            string dir = Path.GetFullPath(ResDir) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(dir, f.path));
            // Returns null when the combined path escapes the folder; RunUpdate treats that as a
            // fatal manifest error.
            return full.StartsWith(dir, StringComparison.Ordinal) ? full : null;
        }

        private static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder(32);
                foreach (var b in md5.ComputeHash(data)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
