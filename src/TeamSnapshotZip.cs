/*
 * Turns a team snapshot JSON string into a text-safe compressed form and back. Pack adds the
 * marker to Base64 of gzipped UTF-8 bytes. Unpack reverses this for marked input, so
 * Unpack(Pack(x)) returns x, with a null x coming back as an empty string. Unmarked, null or empty
 * input passes through Unpack unchanged.
 */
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

    /// <summary>打包：把整队快照 json 压成带前缀的包。</summary>
    public static string Pack(string json)
    {
        using (MemoryStream output = new MemoryStream())
        {
            // The inner using closes the gzip stream before ToArray is called, because gzip writes
            // its final block and trailer on dispose; reading earlier would give a truncated
            // package.
            using (GZipStream gz = new GZipStream(output, CompressionMode.Compress))
            {
                byte[] raw = Encoding.UTF8.GetBytes(json ?? "");
                gz.Write(raw, 0, raw.Length);
            }
            return Prefix + Convert.ToBase64String(output.ToArray());
        }
    }

    /// <summary>解包；原文直接返回，坏包返回 null。</summary>
    public static string Unpack(string packed)
    {
        // The ordinal comparison keeps culture settings from affecting the prefix match.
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
            // Bad Base64 or gzip data logs a warning and returns null, so a caller can tell a
            // broken package apart from passed-through text.
            Debug.LogWarning("[TeamBattle] 整队快照解包失败：" + e.Message);
            return null;
        }
    }
}
