using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// 整队快照的压缩包：带 "gz:" 前缀的是 base64(gzip(utf8 json))，否则就是原文 json。
/// </summary>
public static class TeamSnapshotZip
{
    private const string Prefix = "gz:";

    /// <summary>解包；原文直接返回，坏包返回 null。</summary>
    public static string Unpack(string packed)
    {
        if (string.IsNullOrEmpty(packed) || !packed.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return packed;
        }
        try
        {
            byte[] data = Convert.FromBase64String(packed.Substring(Prefix.Length));
            using (MemoryStream input = new MemoryStream(data))
            using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TeamBattle] 整队快照解包失败：" + e.Message);
            return null;
        }
    }
}
