/*
 * Normalizes configured server addresses and remembers, per host and port, the scheme that last
 * succeeded. Callers resolve a URL and ask PreferredPublicUrl for the remembered scheme. On
 * failure they fall back to AlternatePublicUrl, then report the address that worked through
 * ObserveSuccessfulPublicUrl. The shared map is locked so that calls from different threads can
 * use it.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 公网地址配置：默认 CDN 根，以及同一地址的 http / https 两个入口。
/// 某个入口请求成功后记下来，之后对同一主机优先走它；失败时换另一个入口再试。
/// 本地运行用 PlayerPrefs（cdn_root / patch_root）把地址指到 127.0.0.1。
/// </summary>
public static class ServerConfig
{
    // 默认 CDN 根（公网）
    public const string CdnRoot = "http://203.0.113.10:19100/yier016";

    // 主机:端口 → 最近一次成功的 scheme
    private static readonly Dictionary<string, string> _okScheme = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>把配置里的地址整理成完整 URL：去掉首尾空白和末尾的 /，没写协议时补 http://。</summary>
    public static string ResolvePublicUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        url = url.Trim().TrimEnd('/');
        return url.Contains("://") ? url : "http://" + url;
    }

    /// <summary>同一主机最近成功过的入口优先。</summary>
    public static string PreferredPublicUrl(string url)
    {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return url;
        string scheme;
        lock (_okScheme)
            if (!_okScheme.TryGetValue(uri.Authority, out scheme) || scheme == uri.Scheme) return url;
        return scheme + url.Substring(uri.Scheme.Length);
    }

    /// <summary>另一个入口（http ↔ https）；不是 http(s) 地址时为 null。</summary>
    public static string AlternatePublicUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "http://" + url.Substring(8);
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "https://" + url.Substring(7);
        return null;
    }

    /// <summary>记下请求成功的入口。</summary>
    public static void ObserveSuccessfulPublicUrl(string url)
    {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
        lock (_okScheme)
            _okScheme[uri.Authority] = uri.Scheme;
    }
}
