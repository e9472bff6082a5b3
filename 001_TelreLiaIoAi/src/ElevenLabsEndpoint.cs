/*
 * Talks to the ElevenLabs HTTP API for sound-effect generation, text-to-speech, voice listing and
 * account subscription reads, all through one HttpClient that sends the API key as a default
 * header. Opening runs a subscription probe and only then marks the endpoint open; later health
 * checks reuse the cached health unless the probe interval has passed. The generation methods
 * check their input locally, post a JSON body, buffer the MP3 bytes and bump a shared counter that
 * is copied into the health metrics. Failed responses pass through EnsureSuccessAsync, which turns
 * them into CloudSfxProviderException.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelreLia.Core.Audio;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;
using CoreEndpointKind = TelreLia.Core.Endpoints.EndpointKind;

namespace TelreLia.Io.Ai;

/// <summary>
/// ElevenLabs sound-generation client — text prompts to one-shot SFX (roughly 0.5–30 s).
/// </summary>
public sealed class ElevenLabsEndpoint : EndpointBase, ISfxGenerationProvider
{
    /// <summary>Minimum time between account-status probes.</summary>
    private static readonly TimeSpan HealthProbeInterval = TimeSpan.FromMinutes(10);

    /// <summary>Last time a status probe ran. Gates <see cref="CheckHealthAsync"/> so an open is not one usage read per tick.</summary>
    private DateTime _lastProbeUtc = DateTime.MinValue;

    /// <summary>The service address used when no other is configured.</summary>
    public const string DefaultBaseUrl = "https://api.elevenlabs.io";

    /// <summary>Service address requests go to; a setting lets it point elsewhere.</summary>
    private string BaseUrl { get; }
    /// <summary>
    /// These limits are checked before any request is sent, so text that is too long fails without
    /// a network call. They count string.Length, which is UTF-16 code units.
    /// </summary>
    private const int MaxPromptChars = 500;
    private const int MaxTtsChars = 5000;
    private const string DefaultTtsModel = "eleven_multilingual_v2";
    /// <summary>
    /// Owned by this instance and disposed in DisposeAsync; any API key set in the constructor goes
    /// out on every request made through it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    /// <summary>
    /// Incremented with Interlocked because generations may run in parallel; it is copied into the
    /// health metrics on open and on each health check.
    /// </summary>
    private int _totalGenerations;

    /// <inheritdoc />
    public SfxGenerationCapabilities Capabilities { get; } = new(
        SoundEffects: true,
        TextToSpeech: true);

    public ElevenLabsEndpoint(string name, string apiKey, ILogger<ElevenLabsEndpoint> logger, string? baseUrl = null)
        : base(name)
    {
        BaseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');
        _logger = logger;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // With a blank key no header is added, so requests go out unauthenticated and a 401 shows
        // up as the "check the API key" error.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            _http.DefaultRequestHeaders.Add("xi-api-key", apiKey);
        }
    }

    public override EndpointKind Kind => CoreEndpointKind.AudioGenerationCloud;
    public override EndpointDirection Direction => EndpointDirection.Output;
    public override string ProviderType => "elevenlabs";

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // The time is stamped before probing so a health check right after open does not probe
        // again. If the probe throws, IsOpen stays false and the exception reaches the caller.
        _lastProbeUtc = DateTime.UtcNow;
        var health = await ProbeHealthAsync(ct);
        health.Metrics["totalGenerations"] = _totalGenerations;
        IsOpen = true;
        SetHealth(health);
    }

    /// <summary>
    /// Refreshes the account (usage / tier) status, throttled to one probe per
    /// <see cref="HealthProbeInterval"/>.
    /// </summary>
    public override async Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // A closed endpoint returns its cached health without any network call.
        if (!IsOpen)
        {
            return Health;
        }

        // Within the interval only the generation count is refreshed. For example, a check five
        // minutes after the last probe returns cached health, while a check ten or more minutes
        // after it probes again.
        if (DateTime.UtcNow - _lastProbeUtc < HealthProbeInterval)
        {
            Health.Metrics["totalGenerations"] = _totalGenerations;
            return Health;
        }

        // Stamped before the probe, so a failing probe also waits a full interval before the next
        // try. Errors other than cancellation still reach the caller; cancellation keeps the
        // previous health.
        _lastProbeUtc = DateTime.UtcNow;
        EndpointHealth fresh;
        try
        {
            fresh = await ProbeHealthAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return Health;
        }

        fresh.Metrics["totalGenerations"] = _totalGenerations;
        SetHealth(fresh);
        return fresh;
    }

    /// <summary>
    /// Reads the account subscription and folds it into an <see cref="EndpointHealth"/>
    /// (tier + character usage) for the management card. Throws on transport failure —
    /// callers decide how to degrade.
    /// </summary>
    private async Task<EndpointHealth> ProbeHealthAsync(CancellationToken ct)
    {
        // GetSubscriptionAsync throws on any non-success status, so it returns null here only when
        // the body deserializes to null.
        var sub = await GetSubscriptionAsync(ct);
        var metrics = new Dictionary<string, object?>();
        if (sub is null)
        {
            // Without subscription data the endpoint still reports Healthy, with an empty metrics
            // dictionary.
            return new EndpointHealth { State = EndpointHealthState.Healthy, Message = "Connected", Metrics = metrics };
        }

        metrics["tier"] = sub.Tier;
        metrics["charactersUsed"] = sub.CharacterCount;
        metrics["characterLimit"] = sub.CharacterLimit;
        // N0 uses the current culture; in en-US a count of 12345 shows as "12,345".
        return new EndpointHealth
        {
            State = EndpointHealthState.Healthy,
            Message = $"{sub.Tier} — {sub.CharacterCount:N0} / {sub.CharacterLimit:N0} characters",
            Metrics = metrics
        };
    }

    public async Task<SfxSubscriptionInfo?> GetSubscriptionAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync($"{BaseUrl}/v1/user/subscription", ct);
        await EnsureSuccessAsync(response, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        var sub = JsonSerializer.Deserialize<SubscriptionResponse>(json);
        // A missing tier becomes "unknown"; missing numeric fields stay at 0.
        return sub is null ? null : new SfxSubscriptionInfo(
            sub.Tier ?? "unknown",
            sub.CharacterCount,
            sub.CharacterLimit,
            sub.NextCharacterCountResetUnix);
    }

    public async Task<GeneratedSfx> GenerateSfxAsync(
        SfxGenerationRequest request,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            throw new CloudSfxProviderException("Prompt is required");
        }
        if (request.Prompt.Length > MaxPromptChars)
        {
            throw new CloudSfxProviderException($"Prompt must be {MaxPromptChars} characters or less");
        }

        if (request.DurationSeconds is { } dur)
        {
            // Both bounds are inclusive: 0.5 and 30 pass and 0.49 fails. A null duration skips the
            // check, and the duration is then left out of the body.
            if (dur is < 0.5 or > 30)
            {
                throw new CloudSfxProviderException("Duration must be between 0.5 and 30 seconds (or omitted for auto)");
            }
        }

        // Optional fields are added only when set, so unset ones are absent from the JSON instead
        // of being sent as null.
        var body = new Dictionary<string, object?>
        {
            ["text"] = request.Prompt,
        };
        if (request.DurationSeconds is not null)
        {
            body["duration_seconds"] = request.DurationSeconds;
        }

        if (request.Loop is not null)
        {
            body["loop"] = request.Loop;
        }

        if (request.PromptInfluence is not null)
        {
            body["prompt_influence"] = request.PromptInfluence;
        }

        using var content = new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8,
            "application/json");

        using var response = await _http.PostAsync($"{BaseUrl}/v1/sound-generation", content, ct);
        await EnsureSuccessAsync(response, ct);

        // The whole response is buffered in memory before it is returned.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);

        // Only reached once the bytes have actually been received — an exception while
        // posting or reading counts nothing against the total.
        Interlocked.Increment(ref _totalGenerations);

        // The content type is always audio/mpeg; the response's own Content-Type header is not
        // read.
        return new GeneratedSfx(bytes, "audio/mpeg", SuggestFileName(request.Prompt));
    }

    public async Task<GeneratedSfx> GenerateSpeechAsync(
        TtsGenerationRequest request,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            throw new CloudSfxProviderException("Text is required");
        }
        if (request.Text.Length > MaxTtsChars)
        {
            throw new CloudSfxProviderException($"Text must be {MaxTtsChars} characters or less");
        }
        if (string.IsNullOrWhiteSpace(request.VoiceId))
        {
            throw new CloudSfxProviderException("Voice ID is required");
        }

        string modelId = string.IsNullOrWhiteSpace(request.ModelId)
            ? DefaultTtsModel
            : request.ModelId;

        var body = new Dictionary<string, object?>
        {
            ["text"] = request.Text,
            ["model_id"] = modelId,
        };

        // Settings are sent only when at least one is given, and the rest are then filled with
        // defaults. For example, only Style = 0.3 sends stability 0.5, similarity_boost 0.75,
        // style 0.3 and use_speaker_boost true.
        if (request.Stability is not null
            || request.SimilarityBoost is not null
            || request.Style is not null
            || request.UseSpeakerBoost is not null)
        {
            body["voice_settings"] = new Dictionary<string, object?>
            {
                ["stability"] = request.Stability ?? 0.5,
                ["similarity_boost"] = request.SimilarityBoost ?? 0.75,
                ["style"] = request.Style ?? 0.0,
                ["use_speaker_boost"] = request.UseSpeakerBoost ?? true,
            };
        }

        using var content = new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8,
            "application/json");

        // The voice ID is escaped so that a slash or space in it cannot change the request path.
        using var response = await _http.PostAsync(
            $"{BaseUrl}/v1/text-to-speech/{Uri.EscapeDataString(request.VoiceId)}",
            content, ct);
        await EnsureSuccessAsync(response, ct);

        var bytes = await response.Content.ReadAsByteArrayAsync(ct);

        // Only reached once the bytes have actually been received — a failed request
        // counts nothing against the total.
        Interlocked.Increment(ref _totalGenerations);

        return new GeneratedSfx(bytes, "audio/mpeg", SuggestFileName(request.Text));
    }

    public async Task<IReadOnlyList<SfxVoice>> ListVoicesAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(
            $"{BaseUrl}/v1/voices?show_legacy=true", ct);
        // Checked before EnsureSuccessAsync, which would otherwise give 401 its generic key
        // message and 403 a message built from the response body.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new CloudSfxProviderException(
                $"ElevenLabs rejected the voices request ({(int)response.StatusCode})"
                + " — enable the \"Voices\" (read) permission on this API key so it can list voices.",
                (int)response.StatusCode);
        }

        await EnsureSuccessAsync(response, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        var payload = JsonSerializer.Deserialize<VoicesResponse>(json);
        // Missing fields become empty strings, a missing category becomes "premade" and missing
        // labels an empty dictionary. A null payload or voice list gives an empty list.
        var voices = payload?.Voices?.Select(v => new SfxVoice(
            v.VoiceId ?? "",
            v.Name ?? "",
            v.Category ?? "premade",
            v.PreviewUrl ?? "",
            v.Labels ?? new Dictionary<string, string>())).ToList();
        return voices ?? new List<SfxVoice>();
    }

    /// <summary>
    /// Example: "  Door slam / heavy " is trimmed, cut to at most 50 characters, and its '/'
    /// replaced with '_', giving "Door slam _ heavy.mp3". Which characters count as invalid depends
    /// on the platform.
    /// </summary>
    private static string SuggestFileName(string text)
    {
        var safe = text.Trim();
        if (safe.Length > 50)
        {
            safe = safe[..50];
        }

        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(safe.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // The "generated" fallback covers text that is empty after trimming.
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = "generated";
        }

        return cleaned + ".mp3";
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // A 401 throws without reading or logging the body.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new CloudSfxProviderException("ElevenLabs rejected the request (401) — check the API key", (int)HttpStatusCode.Unauthorized);
        }

        // For any other failure the body is logged as a warning and also put into the exception
        // message.
        var body = await response.Content.ReadAsStringAsync(ct);
        _logger.LogWarning(
            "ElevenLabs API error {Status} on endpoint {Name}: {Body}",
            (int)response.StatusCode,
            Name,
            body);
        throw new CloudSfxProviderException(
            string.IsNullOrWhiteSpace(body)
                ? $"ElevenLabs request failed ({(int)response.StatusCode})"
                : $"ElevenLabs request failed ({(int)response.StatusCode}): {body}",
            (int)response.StatusCode);
    }

    /// <summary>
    /// Disposes the owned HttpClient before the base class cleans up.
    /// </summary>
    public override ValueTask DisposeAsync()
    {
        _http.Dispose();
        return base.DisposeAsync();
    }

    /// <summary>
    /// Maps the subscription JSON; fields the service omits keep their defaults of null or 0.
    /// </summary>
    private sealed class SubscriptionResponse
    {
        [JsonPropertyName("tier")]
        public string? Tier { get; set; }

        [JsonPropertyName("character_count")]
        public long CharacterCount { get; set; }

        [JsonPropertyName("character_limit")]
        public long CharacterLimit { get; set; }

        [JsonPropertyName("next_character_count_reset_unix")]
        public long NextCharacterCountResetUnix { get; set; }
    }

    private sealed class VoicesResponse
    {
        [JsonPropertyName("voices")]
        public List<VoiceEntry>? Voices { get; set; }
    }

    private sealed class VoiceEntry
    {
        [JsonPropertyName("voice_id")]
        public string? VoiceId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("category")]
        public string? Category { get; set; }

        [JsonPropertyName("preview_url")]
        public string? PreviewUrl { get; set; }

        [JsonPropertyName("labels")]
        public Dictionary<string, string>? Labels { get; set; }
    }
}
