/*
 * Packs and unpacks save JSON as UTF-8, gzip, then base64. Compress returns null on failure so the
 * caller sends plain text. TryDecompress reports failure through err instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace HunterNet
{
    /// <summary>
    /// 存档上下行压缩包：UTF-8 JSON → gzip → base64。
    /// 请求里以 zip=1 标明；服务端按同一格式解开。
    /// </summary>
    public static class SaveCodec
    {
        /// <summary>压缩失败返回 null，调用方改发明文。</summary>
        public static string Compress(string json)
        {
            if (json == null) return null;
            try
            {
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps ms usable after the gzip stream is disposed. That disposal
                    // writes the gzip trailer, so ToArray must come after this block.
                    using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                    {
                        byte[] raw = Encoding.UTF8.GetBytes(json);
                        gz.Write(raw, 0, raw.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SaveCodec] 压缩失败，改发明文：" + e.Message);
                return null;
            }
        }

        public static bool TryDecompress(string data, out string plain, out string err)
        {
            plain = null;
            err = null;
            // Null or empty input fails with a message and no exception.
            if (string.IsNullOrEmpty(data)) { err = "压缩包为空"; return false; }
            try
            {
                // Invalid base64 or gzip data throws here, and the exception text is returned in
                // err.
                byte[] packed = Convert.FromBase64String(data);
                using (var gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
                using (var outMs = new MemoryStream())
                {
                    gz.CopyTo(outMs);
                    plain = Encoding.UTF8.GetString(outMs.ToArray());
                }
                return true;
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
        }
    }
}
