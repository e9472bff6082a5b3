/*
 * Wraps a sound-search web API as a source endpoint for cloud sound effects. Searches return only
 * items that have an MP3 preview; a download looks up one sound's metadata and then fetches its
 * preview bytes. All requests share one HttpClient and pass the API key as a token query
 * parameter. EnsureSuccessAsync turns any non-success response into a CloudSfxProviderException.
 * OpenAsync and CheckHealthAsync both run the same one-result probe search, and _lastProbeUtc
 * throttles probes to one per HealthProbeInterval.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelreLia.Core.Audio;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.CloudSfx;

public sealed class FreesoundEndpoint : EndpointBase, ICloudSfxLibraryProvider
{
    /// <summary>Freesound's API root.</summary>
    public const string DefaultApiUrl = "https://freesound.org/apiv2";
    /// <summary>
    /// Fields asked for in search and sound lookups; the JSON models below read only these.
    /// </summary>
    private const string SearchFields = "id,name,tags,duration,previews,username,license,url";
    /// <summary>
    /// Minimum gap between network probes in CheckHealthAsync; checks inside it return the cached
    /// Health.
    /// </summary>
    private static readonly TimeSpan HealthProbeInterval = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly ILogger _logger;
    /// <summary>
    /// MinValue means no probe has run yet; OpenAsync stamps it, so the first check after opening
    /// is answered from cache.
    /// </summary>
    private DateTime _lastProbeUtc = DateTime.MinValue;

    public override EndpointKind Kind => EndpointKind.CloudSfxLibrary;
    public override EndpointDirection Direction => EndpointDirection.Source;
    public override string ProviderType => "freesound";

    /// <summary>API root the endpoint calls; Freesound's by default, settable to point it at another server.</summary>
    public string ApiUrl { get; init; } = DefaultApiUrl;

    public FreesoundEndpoint(string name, string apiKey, ILogger<FreesoundEndpoint> logger)
        : base(name)
    {
        _apiKey = apiKey;
        _logger = logger;
        // The two-minute timeout also bounds the full preview download in DownloadAsync.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // Stamped before probing, so a failed probe at open still counts as a probe for
        // throttling.
        _lastProbeUtc = DateTime.UtcNow;
        try
        {
            await ProbeAsync(ct);
            IsOpen = true;
            SetHealth(EndpointHealth.Healthy("Connected to Freesound"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An unreachable API still opens the endpoint, marked Degraded, so later checks can
            // report it healthy. Cancellation is not caught and leaves IsOpen unchanged.
            IsOpen = true;
            SetHealth(EndpointHealth.Degraded($"Freesound API not reachable: {ex.Message}"));
        }
    }

    public override async Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // A closed endpoint is never probed. Four minutes after the last probe, the stored Health
        // comes back without any network call.
        if (!IsOpen) return Health;
        if (DateTime.UtcNow - _lastProbeUtc < HealthProbeInterval) return Health;

        // Stamped before the call, so a failing probe also waits a full interval before the next
        // attempt.
        _lastProbeUtc = DateTime.UtcNow;
        EndpointHealth result;
        try
        {
            await ProbeAsync(ct);
            result = EndpointHealth.Healthy("Connected to Freesound");
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the stored health untouched rather than marking the endpoint
            // degraded.
            return Health;
        }
        catch (Exception ex)
        {
            result = EndpointHealth.Degraded($"Freesound API not reachable: {ex.Message}");
        }

        SetHealth(result);
        return result;
    }

    private async Task ProbeAsync(CancellationToken ct)
    {
        // A minimal search with page size 1 and only the id field; any non-success status throws
        // through EnsureSuccessAsync.
        using var response = await _http.GetAsync(
            $"{ApiUrl}/search/text/?query=test&page_size=1&fields=id&token={Uri.EscapeDataString(_apiKey)}", ct);
        await EnsureSuccessAsync(response, ct);
    }

    public async Task<CloudSfxSearchResult> SearchAsync(CloudSfxSearchQuery query, CancellationToken ct = default)
    {
        // Page is at least 1 and page size is clamped to 1..150; for example, PageSize 500 becomes
        // 150 and 0 becomes 1.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Clamp(query.PageSize, 1, 150);

        // A null query is sent as empty, and results are sorted by downloads, highest first.
        var url = $"{ApiUrl}/search/text/?query={Uri.EscapeDataString(query.Query ?? "")}" +
                  $"&page={page}&page_size={pageSize}&fields={SearchFields}" +
                  $"&sort={Uri.EscapeDataString("downloads_desc")}" +
                  $"&token={Uri.EscapeDataString(_apiKey)}";

        // Open ends are filled in: MinDuration 2 alone gives duration:[2 TO *], and MaxDuration 5
        // alone gives duration:[0 TO 5]. The invariant culture keeps the decimal separator a dot.
        if (query.MinDuration.HasValue || query.MaxDuration.HasValue)
        {
            var minStr = query.MinDuration?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0";
            var maxStr = query.MaxDuration?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "*";
            url += $"&filter={Uri.EscapeDataString($"duration:[{minStr} TO {maxStr}]")}";
        }

        using var response = await _http.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadAsStringAsync(ct);
        var doc = JsonSerializer.Deserialize<SearchResponse>(json);
        // Missing names get a generated name and missing tags an empty list. The high-quality
        // preview is preferred over the low-quality one, and items with neither are dropped. So
        // Items can be shorter than the page while Count still carries the server's total.
        var items = doc?.Results?.Select(r => new CloudSfxItem(
                Id: r.Id.ToString(),
                Name: r.Name ?? $"Freesound {r.Id}",
                Tags: r.Tags ?? new List<string>(),
                DurationSeconds: r.Duration,
                PreviewUrl: r.Previews?.HqMp3 ?? r.Previews?.LqMp3 ?? "",
                Author: r.Username ?? "",
                License: r.License,
                Link: r.Url))
            .Where(i => !string.IsNullOrEmpty(i.PreviewUrl))
            .ToList();

        // HasMore follows the response's next link; an unparsable or empty body gives no items and
        // a Count of 0.
        return new CloudSfxSearchResult(
            Items: items ?? new List<CloudSfxItem>(),
            Count: doc?.Count ?? 0,
            Page: page,
            HasMore: doc?.Next != null);
    }

    public async Task<CloudSfxDownload> DownloadAsync(string itemId, CancellationToken ct = default)
    {
        var url = $"{ApiUrl}/sounds/{Uri.EscapeDataString(itemId)}/" +
                  $"?fields={SearchFields}&token={Uri.EscapeDataString(_apiKey)}";

        using var response = await _http.GetAsync(url, ct);
        // Checked before EnsureSuccessAsync, so a missing sound gets its own message and no
        // warning is logged.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new CloudSfxProviderException(
                $"Freesound sound '{itemId}' not found", 404);

        await EnsureSuccessAsync(response, ct);
        var json = await response.Content.ReadAsStringAsync(ct);

        var sound = JsonSerializer.Deserialize<SoundEntry>(json);
        var mp3Url = sound?.Previews?.HqMp3 ?? sound?.Previews?.LqMp3;
        // A sound without any MP3 preview is reported with status 404 even though the lookup
        // succeeded.
        if (string.IsNullOrEmpty(mp3Url))
            throw new CloudSfxProviderException(
                $"Freesound sound '{itemId}' has no MP3 preview", 404);

        // The preview URL from the metadata is fetched as given, without the token.
        using var audioResponse = await _http.GetAsync(mp3Url, ct);
        if (!audioResponse.IsSuccessStatusCode)
            throw new CloudSfxProviderException(
                $"Failed to download audio from Freesound ({(int)audioResponse.StatusCode})",
                (int)audioResponse.StatusCode);

        var bytes = await audioResponse.Content.ReadAsByteArrayAsync(ct);
        // Falls back to freesound-{itemId} when the name is empty or sanitizes to nothing.
        var safeName = SanitizeFileName(sound?.Name) ?? $"freesound-{itemId}";

        return new CloudSfxDownload(
            Data: bytes,
            ContentType: "audio/mpeg",
            SuggestedFileName: $"{safeName}.mp3",
            Tags: sound?.Tags);
    }

    private static string? SanitizeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Any extension is dropped because .mp3 is appended later; for example, "door slam.wav"
        // becomes "door slam". Then each character invalid in file names on this platform becomes
        // an underscore.
        var stem = Path.GetFileNameWithoutExtension(name.Trim());
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(stem.Select(c => Array.Exists(invalid, ic => ic == c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? null : clean;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;

        // Rejections are thrown without reading the body or logging, with a hint to check the key.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new CloudSfxProviderException(
                $"Freesound rejected the request ({(int)response.StatusCode}) — check the API key",
                (int)response.StatusCode);

        // Other failures log the response body and include it in the exception message when it is
        // not blank.
        var body = await response.Content.ReadAsStringAsync(ct);
        _logger.LogWarning("Freesound API error {Status} on endpoint {Name}: {Body}", (int)response.StatusCode, Name, body);
        throw new CloudSfxProviderException(
            string.IsNullOrWhiteSpace(body)
                ? $"Freesound request failed ({(int)response.StatusCode})"
                : $"Freesound request failed ({(int)response.StatusCode}): {body}",
            (int)response.StatusCode);
    }

    public override ValueTask DisposeAsync()
    {
        // The client is released before base disposal; requests after this fail.
        _http.Dispose();
        return base.DisposeAsync();
    }

    /// <summary>
    /// Deserialization models: SearchResponse holds one page of SoundEntry results, and PreviewUrls
    /// maps the hyphenated preview keys.
    /// </summary>
    private sealed class SearchResponse
    {
        [JsonPropertyName("count")] public int Count { get; set; }
        [JsonPropertyName("next")] public string? Next { get; set; }
        [JsonPropertyName("results")] public List<SoundEntry>? Results { get; set; }
    }

    private sealed class SoundEntry
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("tags")] public List<string>? Tags { get; set; }
        [JsonPropertyName("duration")] public double Duration { get; set; }
        [JsonPropertyName("previews")] public PreviewUrls? Previews { get; set; }
        [JsonPropertyName("username")] public string? Username { get; set; }
        [JsonPropertyName("license")] public string? License { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
    }

    private sealed class PreviewUrls
    {
        [JsonPropertyName("preview-hq-mp3")] public string? HqMp3 { get; set; }
        [JsonPropertyName("preview-lq-mp3")] public string? LqMp3 { get; set; }
    }
}
