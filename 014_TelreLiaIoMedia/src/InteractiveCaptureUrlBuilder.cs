/*
 * Builds the loopback or server URL that a browser loads to show one display surface of an
 * interactive system. Both Build overloads end in the string-base overload, which checks the ids,
 * reduces the base to scheme plus authority, appends the escaped DisplayPath and adds the access
 * key as a query parameter. FromDto picks the first usable of three sources, in this order: the
 * DTO's absolute http(s) Url, then its Path, then a URL built from the ids.
 */
namespace TelreLia.Io.Media;

/// <summary>
/// Builds the local capture URL for an interactive display surface.
/// </summary>
public static class InteractiveCaptureUrlBuilder
{
    public static string Build(int httpPort, string systemId, string surfaceId, string? accessKey, bool keyRequired)
    {
        // The port is checked here because the string overload only sees it inside the URL text.
        if (httpPort is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(httpPort), httpPort, "HTTP port must be 1–65535.");

        return Build($"http://127.0.0.1:{httpPort}", systemId, surfaceId, accessKey, keyRequired);
    }

    public static string Build(string baseUrl, string systemId, string surfaceId, string? accessKey, bool keyRequired)
    {
        if (string.IsNullOrWhiteSpace(systemId))
            throw new ArgumentException("Interactive system id is required.", nameof(systemId));
        if (string.IsNullOrWhiteSpace(surfaceId))
            throw new ArgumentException("Display surface id is required.", nameof(surfaceId));

        var normalizedBase = NormalizeOrigin(baseUrl);
        var path = DisplayPath(systemId, surfaceId);
        var url = normalizedBase + path;

        // The key is appended only when it is required and non-empty, so an unneeded key never
        // appears in the URL.
        if (keyRequired && !string.IsNullOrEmpty(accessKey))
            url += "?k=" + Uri.EscapeDataString(accessKey);

        return url;
    }

    /// <summary>Prefer server-provided URLs when present; otherwise combine base + path.</summary>
    public static string FromDto(string showServerBaseUrl, InteractiveDisplayDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        if (string.IsNullOrWhiteSpace(dto.SystemId))
            throw new ArgumentException("Interactive system id is required.", nameof(dto));
        if (string.IsNullOrWhiteSpace(dto.SurfaceId))
            throw new ArgumentException("Display surface id is required.", nameof(dto));

        // A Url that is not absolute, or that uses a scheme other than http or https, is ignored
        // rather than rejected, and the method falls through to Path.
        if (!string.IsNullOrWhiteSpace(dto.Url) &&
            Uri.TryCreate(dto.Url, UriKind.Absolute, out var absolute) &&
            (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            return dto.Url;
        }

        if (!string.IsNullOrWhiteSpace(dto.Path))
        {
            // The base is validated before Path is examined, so an invalid base throws even when
            // Path turns out to be an absolute URL.
            var baseOrigin = NormalizeOrigin(showServerBaseUrl);
            var path = dto.Path.StartsWith('/') ? dto.Path : "/" + dto.Path;

            if (Uri.TryCreate(dto.Path, UriKind.Absolute, out var pathUri) &&
                (pathUri.Scheme == Uri.UriSchemeHttp || pathUri.Scheme == Uri.UriSchemeHttps))
            {
                return dto.Path;
            }

            return baseOrigin + path;
        }

        return Build(showServerBaseUrl, dto.SystemId, dto.SurfaceId, dto.AccessKey, dto.KeyRequired);
    }

    public static string DisplayPath(string systemId, string surfaceId) =>
        "/ia/" + Uri.EscapeDataString(systemId) + "/display/" + Uri.EscapeDataString(surfaceId);

    private static string NormalizeOrigin(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("ShowServer base URL is required.", nameof(baseUrl));

        if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("ShowServer base URL must be an absolute http(s) URL.", nameof(baseUrl));
        }

        return $"{uri.Scheme}://{uri.Authority}";
    }

    public sealed record InteractiveDisplayDto(
        string SystemId,
        string SurfaceId,
        string? AccessKey = null,
        bool KeyRequired = false,
        string? Url = null,
        string? Path = null);
}
