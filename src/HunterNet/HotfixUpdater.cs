/*
 * Fetches a manifest from the patch root and picks the file entry for its current code version. It
 * then either reuses the cached DLL or downloads, verifies and caches a new one, and reports the
 * outcome through a callback. Each network read tries a preferred URL, then an alternate form of
 * it. Failures fall back to the cached DLL where one exists, and otherwise report version -1 with
 * null bytes. The cached version number lives in PlayerPrefs, beside the DLL file under the
 * persistent data path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace HunterNet
{
    /// <summary>
    /// Parsed by JsonUtility, where absent fields keep their defaults, so a missing codeVersion
    /// reads as 0 and counts as no hotfix.
    /// </summary>
    [Serializable]
    public class HotfixManifest
    {
        public string appVersion;
        public int resVersion;
        public int codeVersion;          // >0 才表示有热更版本
        public HotfixFileEntry[] files;
    }

    /// <summary>
    /// A size of 0 or an empty md5 skips that check in Run, and codeVersion ties the entry to the
    /// manifest's current version.
    /// </summary>
    [Serializable]
    public class HotfixFileEntry
    {
        public string path;
        public string md5;
        public int size;
        public int codeVersion;
    }

    /// <summary>
    /// 热更代码更新：从补丁目录下载 version.json，若有热更版本则下载对应 DLL、
    /// 校验大小与 md5 后缓存到本地，并把结果交给调用方加载。
    /// 更新可选、不阻断：拉取失败时使用本地缓存，没有缓存则放弃。
    /// </summary>
    public static class HotfixUpdater
    {
        // 默认 CDN 根地址（来自 ServerConfig）
        public static readonly string DefaultCdnRoot = ServerConfig.CdnRoot;

        /// <summary>
        /// A non-empty "cdn_root" PlayerPref overrides the configured default. When no override is
        /// set and the default ends with a particular path suffix, the default skips
        /// ResolvePublicUrl.
        /// </summary>
        public static string CdnRoot
        {
            get
            {
                string configured = PlayerPrefs.GetString("cdn_root", "");
                if (string.IsNullOrEmpty(configured) && DefaultCdnRoot.EndsWith("/yier016", StringComparison.OrdinalIgnoreCase))
                    return ServerConfig.PreferredPublicUrl(DefaultCdnRoot);
                return ServerConfig.PreferredPublicUrl(ServerConfig.ResolvePublicUrl(
                    string.IsNullOrEmpty(configured) ? DefaultCdnRoot : configured));
            }
        }

        /// <summary>热更补丁根目录。</summary>
        public static string PatchRoot => ServerConfig.PreferredPublicUrl(ServerConfig.ResolvePublicUrl(PlayerPrefs.GetString("patch_root", "http://203.0.113.10:19100/formal091")));

        /// <summary>
        /// The DLL is cached under one fixed name, so only one version is kept on disk.
        /// </summary>
        private static string CacheDir => Path.Combine(Application.persistentDataPath, "hotfix");
        private static string LocalDllPath => Path.Combine(CacheDir, "current.dll");
        /// <summary>
        /// Reads 0 when never written; it is written only after the DLL file has been replaced, so
        /// it tracks the file on disk.
        /// </summary>
        private static int LocalVersion => PlayerPrefs.GetInt("hotfix_version", 0);

        /// <summary>
        /// 检查并下载热更 DLL。回调参数：版本号（-1 表示没有可用热更）、DLL 字节、说明文字。
        /// </summary>
        public static IEnumerator Run(Action<int, byte[], string> onResult, float timeoutSec = 8f)
        {
            // 先拉取 version.json
            string manifestJson = null;
            // The text is null when both URL attempts fail or return an empty body.
            yield return GetTextAsync(PatchRoot + "/version.json", s => manifestJson = s, timeoutSec);

            if (string.IsNullOrEmpty(manifestJson))
            {
                // 远程拉不到，就用本地缓存；连本地缓存也没有就放弃
                if (File.Exists(LocalDllPath))
                    onResult?.Invoke(LocalVersion, File.ReadAllBytes(LocalDllPath),
                        "CDN 不可达，使用本地缓存 v" + LocalVersion);
                else
                    onResult?.Invoke(-1, null, "CDN 不可达且无本地热更缓存");
                yield break;
            }

            HotfixManifest manifest = null;
            // A malformed body is logged and leaves manifest null, which the next check reports as
            // no hotfix version.
            try { manifest = JsonUtility.FromJson<HotfixManifest>(manifestJson); }
            catch (Exception e) { Debug.LogWarning("[Hotfix] version.json 解析失败: " + e.Message); }

            if (manifest == null || manifest.codeVersion <= 0)
            {
                onResult?.Invoke(-1, null, "CDN 无热更版本（version.json 无效或版本为 0）");
                yield break;
            }

            // 找出当前 codeVersion 对应的文件条目
            HotfixFileEntry entry = null;
            // The first entry that matches the current version and has a non-empty path wins;
            // later duplicates are ignored.
            if (manifest.files != null)
                foreach (var f in manifest.files)
                    if (f != null && f.codeVersion == manifest.codeVersion && !string.IsNullOrEmpty(f.path))
                    {
                        entry = f;
                        break;
                    }
            if (entry == null)
            {
                onResult?.Invoke(-1, null, "version.json 里没有当前版本的热更文件");
                yield break;
            }
            // 本地已经是最新版本，直接用
            if (File.Exists(LocalDllPath) && LocalVersion == manifest.codeVersion)
            {
                // A cache hit needs both the file and a matching stored version; otherwise the DLL
                // is downloaded.
                onResult?.Invoke(LocalVersion, File.ReadAllBytes(LocalDllPath), "本地缓存 v" + LocalVersion);
                yield break;
            }

            // 下载 DLL，超时预算翻倍
            byte[] bytes = null;
            // The doubled timeout turns the default 8 s into 16 s per attempt.
            yield return GetBytesAsync(PatchRoot + "/" + entry.path, b => bytes = b, timeoutSec * 2f);

            if (bytes == null || bytes.Length == 0)
            {
                if (File.Exists(LocalDllPath))
                    onResult?.Invoke(LocalVersion, File.ReadAllBytes(LocalDllPath),
                        "下载 v" + manifest.codeVersion + " 失败，使用本地缓存 v" + LocalVersion);
                else
                    onResult?.Invoke(-1, null, "下载热更文件失败");
                yield break;
            }

            string md5 = Md5Hex(bytes);
            // Size is checked only when positive and md5 only when non-empty, and md5 is compared
            // ordinally against lowercase hex. Unlike a download failure, a mismatch reports -1
            // even when a cache exists.
            if ((entry.size > 0 && bytes.Length != entry.size) || (!string.IsNullOrEmpty(entry.md5) && md5 != entry.md5))
            {
                onResult?.Invoke(-1, null, $"热更文件校验失败(size={bytes.Length}/{entry.size} md5={md5}/{entry.md5})");
                yield break;
            }

            try
            {
                Directory.CreateDirectory(CacheDir);
                // The bytes go to a .tmp file first and are then moved over current.dll, so an
                // interrupted write leaves the old file in place. The version pref is saved only
                // after the move.
                string tmp = LocalDllPath + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                if (File.Exists(LocalDllPath)) File.Delete(LocalDllPath);
                File.Move(tmp, LocalDllPath);
                PlayerPrefs.SetInt("hotfix_version", manifest.codeVersion);
                PlayerPrefs.Save();
            }
            catch (Exception e) { Debug.LogWarning("[Hotfix] 热更文件落盘失败: " + e.Message); }

            // The bytes are returned even if caching failed; the stored version then stays old, so
            // the next run downloads again.
            onResult?.Invoke(manifest.codeVersion, bytes, "已下载 v" + manifest.codeVersion);
        }

        /// <summary>
        /// Turns the 16-byte MD5 digest into 32 lowercase hex characters through "x2".
        /// </summary>
        private static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Tries the preferred URL, then its alternate, and skips the second try when the alternate
        /// is empty or identical to the first. Only a successful request with a non-empty body
        /// counts, and the working URL is passed to ServerConfig. onDone gets null when no attempt
        /// succeeds.
        /// </summary>
        private static IEnumerator GetTextAsync(string url, Action<string> onDone, float timeout)
        {
            string first = ServerConfig.PreferredPublicUrl(url);
            string second = ServerConfig.AlternatePublicUrl(first);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string target = attempt == 0 ? first : second;
                if (string.IsNullOrEmpty(target) || attempt > 0 && target == first) break;
                using (var req = UnityWebRequest.Get(target))
                {
                    // The timeout is in whole seconds, so the float is truncated; for example, 8.9
                    // becomes 8.
                    req.timeout = (int)timeout;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success && !string.IsNullOrEmpty(req.downloadHandler.text))
                    {
                        ServerConfig.ObserveSuccessfulPublicUrl(target);
                        onDone?.Invoke(req.downloadHandler.text);
                        yield break;
                    }
                }
            }
            onDone?.Invoke(null);
        }

        /// <summary>
        /// Follows the same two-attempt flow as GetTextAsync, but success requires a non-empty byte
        /// payload.
        /// </summary>
        private static IEnumerator GetBytesAsync(string url, Action<byte[]> onDone, float timeout)
        {
            string first = ServerConfig.PreferredPublicUrl(url);
            string second = ServerConfig.AlternatePublicUrl(first);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string target = attempt == 0 ? first : second;
                if (string.IsNullOrEmpty(target) || attempt > 0 && target == first) break;
                using (var req = UnityWebRequest.Get(target))
                {
                    req.timeout = (int)timeout;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success && req.downloadHandler.data != null
                        && req.downloadHandler.data.Length > 0)
                    {
                        ServerConfig.ObserveSuccessfulPublicUrl(target);
                        onDone?.Invoke(req.downloadHandler.data);
                        yield break;
                    }
                }
            }
            onDone?.Invoke(null);
        }
    }
}
