namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Helpers for the stream URLs an ingest hands to ffmpeg (RTSP, RTMP, SRT).
/// </summary>
public static class StreamUrl
{
    private static readonly string[] SupportedSchemes = ["rtsp", "rtsps", "rtmp", "rtmps", "srt"];
    private static readonly string[] SecretQueryKeys = ["passphrase", "password", "pass", "pwd", "key", "token", "secret", "streamid"];

    /// <summary>True for the schemes URL ingest accepts: rtsp, rtsps, rtmp, rtmps and srt.</summary>
    public static bool IsSupported(string? url)
    {
        var scheme = SchemeOf(url);
        return scheme is not null && SupportedSchemes.Contains(scheme);
    }

    /// <summary>True for rtsp:// and rtsps:// URLs, which are read over TCP.</summary>
    public static bool PreferRtspTcp(string? url) => SchemeOf(url) is "rtsp" or "rtsps";

    /// <summary>True for rtsps:// (RTSP over TLS).</summary>
    public static bool IsSecureRtsp(string? url) => SchemeOf(url) == "rtsps";

    /// <summary>True for srt:// URLs.</summary>
    public static bool IsSrt(string? url) => SchemeOf(url) == "srt";

    /// <summary>
    /// Hides credentials for logs and the UI: the password in the user info and the values of
    /// secret query parameters (passphrase, password, key, token, ...) become "***".
    /// </summary>
    public static string Redact(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return "";

        var result = url;
        var schemeEnd = result.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0)
        {
            var authorityStart = schemeEnd + 3;
            var authorityEnd = result.IndexOfAny(['/', '?', '#'], authorityStart);
            if (authorityEnd < 0) authorityEnd = result.Length;
            var at = result.LastIndexOf('@', authorityEnd - 1, authorityEnd - authorityStart);
            if (at >= 0)
            {
                var userInfo = result[authorityStart..at];
                var colon = userInfo.IndexOf(':');
                var redacted = colon >= 0 ? userInfo[..colon] + ":***" : userInfo;
                result = result[..authorityStart] + redacted + result[at..];
            }
        }

        var q = result.IndexOf('?');
        if (q < 0)
            return result;

        var hash = result.IndexOf('#', q);
        var query = hash >= 0 ? result[(q + 1)..hash] : result[(q + 1)..];
        var parts = query.Split('&');
        for (var i = 0; i < parts.Length; i++)
        {
            var eq = parts[i].IndexOf('=');
            if (eq <= 0) continue;
            var key = parts[i][..eq];
            if (SecretQueryKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                parts[i] = key + "=***";
        }

        return result[..(q + 1)] + string.Join('&', parts) + (hash >= 0 ? result[hash..] : "");
    }

    /// <summary>
    /// Adds ffmpeg's SRT options to the URL: mode=listener or caller, the passphrase when one is
    /// set and the latency, which ffmpeg takes in microseconds. Values already in the URL are replaced.
    /// </summary>
    public static string BuildSrtIngestUrl(string url, bool listen, string? passphrase, int? latencyMs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);

        var hash = url.IndexOf('#');
        var fragment = hash >= 0 ? url[hash..] : "";
        var body = hash >= 0 ? url[..hash] : url;
        var q = body.IndexOf('?');
        var baseUrl = q >= 0 ? body[..q] : body;
        var pairs = (q >= 0 ? body[(q + 1)..] : "")
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        void Set(string key, string value)
        {
            pairs.RemoveAll(p => p.Split('=')[0].Equals(key, StringComparison.OrdinalIgnoreCase));
            pairs.Add(key + "=" + Uri.EscapeDataString(value));
        }

        Set("mode", listen ? "listener" : "caller");
        if (!string.IsNullOrEmpty(passphrase))
            Set("passphrase", passphrase);
        if (latencyMs is > 0)
            Set("latency", ((long)latencyMs.Value * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture));

        return baseUrl + "?" + string.Join('&', pairs) + fragment;
    }

    private static string? SchemeOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        var i = url.IndexOf("://", StringComparison.Ordinal);
        return i > 0 ? url[..i].Trim().ToLowerInvariant() : null;
    }
}
