using System.Text.Json;
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Ai.Voice;
using TelreLia.Io.Audio;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Ai;

/// <summary>
/// A voice-to-AI input endpoint: an LLM that listens to one or more <see cref="IAudioCaptureEndpoint"/>
/// inputs and holds a realtime voice conversation (Grok or OpenAI). Interruption (speaking over the AI),
/// transcription, and tool calls are first-class.
///
/// The endpoint itself is a persistent "listener" — it is always on and configured like a show
/// endpoint, NOT tied to any one consumer (so show automations are never blocked by a consumer such
/// as Eos Voice holding it). Consumers ask it for a <see cref="VoiceConversation"/> via
/// <see cref="CreateConversation"/>; the endpoint keeps its audio routes attached across
/// conversations.
///
/// Session lifecycle policy and protocol live in <see cref="VoiceConversation"/>; this type owns
/// the shared resources — routes, the local streaming output, and the per-conversation session
/// factory.
/// </summary>
public sealed class VoiceLlmEndpoint : EndpointBase, IToolPolicyHost, IAgentMemoryHost
{
    private readonly VoiceLlmEndpointOptions _options;
    private readonly AiSessionManager _sessions;
    private readonly IAiEventBus _events;
    private readonly IToolCatalog _toolCatalog;
    private readonly IToolInvoker _toolInvoker;
    private readonly IEndpointMessageLog? _messageLog;
    private readonly AudioEngine _audioEngine;
    private readonly IEndpointRegistry _endpointRegistry;
    private readonly SpatialAudioRouter? _spatialRouter;
    private readonly ISpatialService? _spatialService;
    private readonly ILogger _logger;
    private volatile ToolPolicy _toolPolicy;
    private readonly AgentMemory _memory;
    private VoiceConversation? _defaultConversation;
    private StreamingAudioOutput? _output;
    private CancellationTokenSource? _runCts;
    private Task? _routeRetryTask;

    private readonly List<InputRoute> _routes = [];
    private readonly object _routeLock = new();

    private readonly List<VoiceConversation> _conversations = [];
    private readonly object _conversationLock = new();

    /// <summary>
    /// Sideband transport override, primarily for tests: given the configured session.update
    /// (the tool manifest), returns the upstream realtime session. Null →
    /// <see cref="GrokRealtimeSession"/> or <see cref="OpenAiRealtimeSession"/>, by provider.
    /// </summary>
    public Func<JsonElement, IVoiceUpstreamSession>? UpstreamSessionFactory { get; set; }

    public override EndpointKind Kind => EndpointKind.Input;
    public override EndpointDirection Direction => EndpointDirection.Bidirectional;
    public override string ProviderType => "voice-llm";

    public VoiceLlmEndpointOptions Options => _options;
    public AgentMemory Memory => _memory;

    public VoiceLlmEndpoint(string name, VoiceLlmEndpointOptions options, AiSessionManager sessions,
        IAiEventBus events, IToolCatalog toolCatalog, IToolInvoker toolInvoker,
        AudioEngine audioEngine, IEndpointRegistry endpointRegistry, ILogger<VoiceLlmEndpoint> logger,
        SpatialAudioRouter? spatialRouter = null, ISpatialService? spatialService = null,
        IEndpointMessageLog? messageLog = null) : base(name)
    {
        _options = options;
        _toolPolicy = options.ToolPolicy;
        _memory = new AgentMemory(options.EnableAgentMemory, options.MemoryNotes);
        _sessions = sessions;
        _events = events;
        _toolCatalog = toolCatalog;
        _toolInvoker = toolInvoker;
        _messageLog = messageLog;
        _audioEngine = audioEngine;
        _endpointRegistry = endpointRegistry;
        _spatialRouter = spatialRouter;
        _spatialService = spatialService;
        _logger = logger;

        // Duplicate source ids that differ only in case collapse to one route, so one capture
        // never feeds the conversation twice.
        foreach (var id in options.InputSourceIds.Distinct(StringComparer.OrdinalIgnoreCase))
            _routes.Add(new InputRoute(id));
    }

    // ---- Listener lifecycle ----

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // Without a key, no output, default conversation or retry loop is created;
        // CreateConversation refuses while the key is empty, and OnCapturedSamples would find no
        // conversation anyway.
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            // Open anyway: the listener endpoint can start before credentials are configured.
            IsOpen = true;
            SetHealth(EndpointHealth.Degraded("No API key configured"));
            _logger.LogWarning("Voice LLM endpoint {Endpoint} started WITHOUT an API key — the agent will not listen or respond until an apiKey is configured on the endpoint", Name);
            return;
        }

        _output = new StreamingAudioOutput(_audioEngine, _spatialRouter, _spatialService, _logger);
        // A blank sink id is passed as null rather than as an empty string.
        await _output.StartAsync(string.IsNullOrWhiteSpace(_options.OutputSinkId) ? null : _options.OutputSinkId);

        // The default conversation feeds the always-on input routes, preserving the single-conversation
        // behavior for configuration-gated routing.
        _defaultConversation = CreateConversationCore("input-routes", localOutput: true);

        _runCts = new CancellationTokenSource();
        // The retry loop starts before the first attach pass so sources not yet open at startup
        // are picked up within about a second.
        _routeRetryTask = Task.Run(() => RouteRetryLoopAsync(_runCts.Token));
        AttachEnabledRoutes();
        IsOpen = true;
        SetHealth(EndpointHealth.Healthy($"Listening — {_options.Model} ({_options.Voice})"));
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Cancel first so the retry loop cannot reattach routes while they are being detached
        // below.
        _runCts?.Cancel();
        lock (_routeLock)
            foreach (var route in _routes) route.Detach();

        List<VoiceConversation> conversations;
        lock (_conversationLock)
        {
            // Conversations are copied and cleared under the lock, then disposed outside it, so
            // disposal never awaits while holding the lock and ReleaseConversationAsync sees them
            // already gone.
            conversations = _conversations.ToList();
            _conversations.Clear();
        }
        // Clearing the default conversation stops capture callbacks still in flight from ingesting
        // into a disposed conversation.
        _defaultConversation = null;
        foreach (var conversation in conversations)
            await conversation.DisposeAsync();

        if (_routeRetryTask is not null)
        {
            // The wait is bounded at two seconds and any failure is ignored so shutdown cannot
            // hang on the loop.
            try { await _routeRetryTask.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None); }
            catch { }
        }
        if (_output is not null)
        {
            // Output is disposed only after every conversation is gone, so none can push audio
            // into a disposed output; PushResponseToLocalOutput also re-reads the field and
            // returns on null.
            await _output.DisposeAsync();
            _output = null;
        }
        // The token source is disposed last, after the loop that observes its token has finished
        // or timed out.
        _runCts?.Dispose();
        _runCts = null;

        await base.CloseAsync(ct);
    }

    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // A closed endpoint reports its last stored health without recomputing metrics.
        if (!IsOpen) return Task.FromResult(Health);

        int conversations, activeSessions;
        bool responseActive;
        lock (_conversationLock)
        {
            conversations = _conversations.Count;
            activeSessions = _conversations.Count(c => c.SessionActive);
            responseActive = _conversations.Any(c => c.ResponseActive);
        }

        // Health is rebuilt on each check, which also replaces an earlier "Realtime session
        // failed" degraded state once the key is present.
        var health = string.IsNullOrWhiteSpace(_options.ApiKey)
            ? EndpointHealth.Degraded("No API key configured")
            : EndpointHealth.Healthy(activeSessions > 0
                ? $"{activeSessions} realtime session(s) live"
                : $"Listening — {_options.Model} ({_options.Voice})");

        // The default conversation's supervisor state is surfaced here for dashboards, and the
        // realtime-session metrics are kept identical to the previous single-conversation
        // shape, so existing dashboards keep rendering correctly.
        health.Metrics["supervisorState"] = (_defaultConversation?.SupervisorState ?? VoiceSessionState.Idle)
            .ToString().ToLowerInvariant();
        health.Metrics["sessionActive"] = activeSessions > 0;
        health.Metrics["activeSessions"] = activeSessions;
        health.Metrics["conversations"] = conversations;
        health.Metrics["responseActive"] = responseActive;
        lock (_routeLock)
        {
            health.Metrics["enabledRoutes"] = _routes.Count(r => r.Enabled);
            health.Metrics["attachedRoutes"] = _routes.Count(r => r.IsAttached);
        }
        // The policy is the live value (updated by UpdateToolPolicyAsync) — not the value
        // captured at creation.
        health.Metrics["toolAccess"] = _toolPolicy.Mode;
        // The metric is only published when a session length limit is set; zero or negative means
        // no limit here.
        if (_options.MaxSessionSeconds > 0) health.Metrics["maxSessionSeconds"] = _options.MaxSessionSeconds;

        SetHealth(health);
        return Task.FromResult(Health);
    }

    // ---- Conversations ----

    /// <summary>
    /// Creates and registers a new conversation that shares this listener's input routes and
    /// output. Each conversation has its own realtime session, tools, supervisor, and
    /// interruption policy. The caller owns the conversation and releases it via
    /// <see cref="ReleaseConversationAsync"/>.
    /// </summary>
    public VoiceConversation CreateConversation(string label, bool localOutput = false,
        InterruptionConfig? interruption = null)
    {
        if (!IsOpen) throw new InvalidOperationException($"Voice LLM endpoint '{Name}' is not running");
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
            throw new InvalidOperationException($"Voice LLM endpoint '{Name}' has no API key configured");
        return CreateConversationCore(label, localOutput, interruption);
    }

    private VoiceConversation CreateConversationCore(string label, bool localOutput,
        InterruptionConfig? interruption = null)
    {
        var conversation = new VoiceConversation(new VoiceConversationContext
        {
            EndpointId = Id,
            EndpointName = Name,
            Options = _options,
            // Lower bounds for the supervisor timings; a deliberately longer endpoint
            // silenceTimeoutSeconds is preserved.
            SupervisorConfig = new SupervisorConfig
            {
                SilenceTimeoutSeconds = Math.Max(5, _options.SilenceTimeoutSeconds),
                KeepWarmAfterSeconds = Math.Max(1, _options.KeepWarmSeconds),
                PreRollSeconds = Math.Clamp(_options.PreRollSeconds, 0.2, 10)
            },
            Sessions = _sessions,
            Events = _events,
            ToolCatalog = _toolCatalog,
            ToolInvoker = _toolInvoker,
            MessageLog = _messageLog,
            ToolPolicy = () => _toolPolicy,
            Memory = _memory,
            MemoryUpdated = RefreshLiveSessionConfigsAsync,
            Logger = _logger,
            UpstreamFactory = sessionUpdate => (UpstreamSessionFactory ?? DefaultUpstreamFactory)(sessionUpdate),
            PushLocalOutput = PushResponseToLocalOutput,
            FlushLocalOutput = () => _output?.Flush(),
            SessionOpenFailed = ex => SetHealth(EndpointHealth.Degraded("Realtime session failed: " + ex.Message))
        }, label, localOutput, interruption);

        lock (_conversationLock)
            _conversations.Add(conversation);

        _logger.LogInformation("Voice conversation opened on {Endpoint}: {Conversation} ({Id})",
            Name, label, conversation.Id);
        return conversation;
    }

    private IVoiceUpstreamSession DefaultUpstreamFactory(JsonElement sessionUpdate) =>
        IsOpenAiProvider(_options.Provider)
            ? new OpenAiRealtimeSession(_options.ApiKey, _options.Model, sessionUpdate, _options.RealtimeUrl)
            : new GrokRealtimeSession(_options.ApiKey, _options.Model, sessionUpdate, _options.RealtimeUrl);

    /// <summary>Releases and disposes a conversation created by <see cref="CreateConversation"/>.</summary>
    public async ValueTask ReleaseConversationAsync(VoiceConversation conversation)
    {
        bool removed;
        lock (_conversationLock)
            removed = _conversations.Remove(conversation);
        // Releasing an unknown or already released conversation does nothing, so double release
        // and release after close are harmless.
        if (!removed) return;
        _logger.LogInformation("Voice conversation closed on {Endpoint}: {Conversation} ({Id})",
            Name, conversation.Label, conversation.Id);
        await conversation.DisposeAsync();
    }

    /// <summary>True when the configured provider is OpenAI; any other provider uses Grok.</summary>
    internal static bool IsOpenAiProvider(string? provider) =>
        string.Equals(provider, "openai", StringComparison.OrdinalIgnoreCase);

    // ---- Conversation control surface (device/API driven) ----

    public bool SetRouteEnabled(string sourceIdOrName, bool enabled)
    {
        InputRoute? route;
        lock (_routeLock)
            route = _routes.FirstOrDefault(r =>
                string.Equals(r.SourceId, sourceIdOrName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.SourceName, sourceIdOrName, StringComparison.OrdinalIgnoreCase));
        if (route is null) return false;

        // The flag is set before attach or detach so capture callbacks stop ingesting at once when
        // disabling.
        route.Enabled = enabled;
        if (enabled) TryAttachRoute(route);
        else route.Detach();

        _events.Publish(Id, "route_changed", new Dictionary<string, object?> { ["source"] = route.SourceId, ["enabled"] = enabled });
        return true;
    }

    /// <summary>
    /// Ends every conversation's session now (they return to idle and stay listening). Returns
    /// false if none had one open.
    /// </summary>
    public async Task<bool> StopSessionAsync(CancellationToken ct = default)
    {
        List<VoiceConversation> conversations;
        lock (_conversationLock)
            conversations = _conversations.ToList();
        var any = false;
        // Every conversation is stopped even after one reports true; the results are OR-ed rather
        // than short-circuited.
        foreach (var conversation in conversations)
            any |= await conversation.StopSessionAsync(ct);
        return any;
    }

    /// <summary>Interrupts every conversation's in-flight response. False if none was speaking.</summary>
    public async Task<bool> AbortResponseAsync(CancellationToken ct = default)
    {
        List<VoiceConversation> conversations;
        lock (_conversationLock)
            conversations = _conversations.ToList();
        var any = false;
        // Each conversation is awaited in turn so every one is aborted, not only the first that
        // was speaking.
        foreach (var conversation in conversations)
            any |= await conversation.AbortResponseAsync(ct);
        return any;
    }

    // ---- Status (read by automations) ----

    /// <summary>
    /// Live status snapshot. The top-level fields mirror <see cref="VoiceConversation.GetStatus"/> of
    /// the listener's default conversation (the always-on input routes), preserving the
    /// single-conversation shape automations read; the conversations list carries every live
    /// conversation (including consumer-owned / private ones) for dashboards.
    /// </summary>
    public VoiceLlmStatus GetStatus()
    {
        List<VoiceRouteStatus> routes;
        lock (_routeLock)
            routes = [.. _routes.Select(r => new VoiceRouteStatus(r.SourceId, r.SourceName ?? r.SourceId, r.Enabled, r.IsAttached))];

        List<VoiceConversationStatus> conversations;
        lock (_conversationLock)
            conversations = [.. _conversations.Select(c => c.GetStatus())];

        // Without a default conversation (no key, or closed), the top-level fields fall back to
        // idle, inactive and an empty transcript.
        var main = _defaultConversation?.GetStatus();
        return new VoiceLlmStatus(
            main?.SupervisorState ?? "idle",
            main?.SessionActive ?? false,
            main?.SessionId,
            main?.SessionElapsedSeconds ?? 0,
            _options.MaxSessionSeconds,
            main?.ResponseActive ?? false,
            routes,
            main?.Transcript ?? [],
            conversations);
    }

    public async Task UpdateToolPolicyAsync(ToolPolicy policy, CancellationToken ct = default)
    {
        // Set before the refresh so conversations reading the policy delegate build their
        // manifests from the new value.
        _toolPolicy = policy;
        await RefreshLiveSessionConfigsAsync(ct);
    }

    public async Task UpdateAgentMemoryAsync(string? notes, CancellationToken ct = default)
    {
        _memory.SetNotes(notes);
        await RefreshLiveSessionConfigsAsync(ct);
    }

    /// <summary>
    /// Each live conversation pushes an updated session.update with its own instructions + tool
    /// manifest (its allowlist / private tools) onto its active realtime session.
    /// </summary>
    private async Task RefreshLiveSessionConfigsAsync(CancellationToken ct)
    {
        List<VoiceConversation> conversations;
        lock (_conversationLock)
            conversations = _conversations.ToList();
        foreach (var conversation in conversations)
            await conversation.RefreshSessionConfigAsync(ct);
    }

    // ---- Local output ----

    /// <summary>
    /// Model responses arrive as 24 kHz PCM; the output device runs at the engine's sample rate.
    /// Each sample is linearly interpolated into 3 frames (stereo: the AI is mono, duplicated).
    /// </summary>
    private void PushResponseToLocalOutput(byte[] pcm)
    {
        var output = _output;
        if (output is null) return;

        var inSamples = pcm.Length / 2;
        float Sample(int t)
        {
            // Clamping the index makes the last sample pair with itself, so the final group holds
            // a flat value and does not read past the buffer.
            t = Math.Clamp(t, 0, inSamples - 1);
            // Little-endian signed 16-bit PCM is scaled by 1/32768 into [-1, 1); -32768 maps to
            // exactly -1.0.
            return BitConverter.ToInt16(pcm, t * 2) / 32768f;
        }

        // An empty or one-byte buffer has no whole sample; returning here also keeps Sample from
        // clamping to an upper bound of -1.
        if (inSamples == 0) return;
        // Output holds 3 stereo frames per input sample, two floats each: 480 input samples (20 ms
        // at 24 kHz) become 480 * 3 * 2 = 2880 floats, i.e. 1440 stereo frames at the engine rate.
        var stereo = new float[inSamples * 3 * 2];
        for (var t = 0; t < inSamples; t++)
        {
            var a = Sample(t);
            var b = Sample(t + 1);
            for (var frame = 0; frame < 3; frame++)
            {
                // Interpolates from a toward the next sample at fractions 0, 1/3 and 2/3, so a
                // never reaches b inside its own group; b starts the next group. With a = 0.0 and
                // b = 0.3 the frames are 0.0, 0.1, 0.2.
                var value = a + (b - a) * (frame / 3f);
                var o = (t * 3 + frame) * 2;
                stereo[o] = value;
                stereo[o + 1] = value;
            }
        }
        output.Push(stereo, 0, stereo.Length);
    }

    // ---- Input routing ----

    private void AttachEnabledRoutes()
    {
        List<InputRoute> enabled;
        lock (_routeLock)
            enabled = [.. _routes];

        foreach (var route in enabled.Where(r => r.Enabled && !r.IsAttached))
            TryAttachRoute(route);
    }

    private void TryAttachRoute(InputRoute route)
    {
        if (route.IsAttached) return;
        // Missing, non-capture or closed sources are skipped silently; the one-second retry loop
        // attaches them once they appear and open.
        if (_endpointRegistry.GetById(route.SourceId) is not IAudioCaptureEndpoint capture || !capture.IsOpen)
            return; // retried by the loop once the source appears/opens
        route.SourceName = capture.Name;
        // A capture reporting zero or negative channels is treated as mono so the divisions in
        // OnCapturedSamples never divide by zero.
        var channels = Math.Max(1, capture.Channels);
        // The tap captures this route and the channel count at attach time; a later channel change
        // on the source takes effect only after a detach and reattach.
        // The 3:1 fold below gives 16 kHz only from 48 kHz; a capture at another rate is resampled
        // from a third of its rate to 16 kHz.
        var resampler = capture.SampleRate is > 0 and not 48000 ? new PcmResampler(capture.SampleRate / 3, VoiceAgentConstants.SampleRate) : null;
        route.Attach(capture.AddTap((samples, count) => OnCapturedSamples(route, samples, count, channels, resampler)));
        _logger.LogInformation("Voice input route attached: {Source} → {Endpoint}", capture.Name, Name);
    }

    private async Task RouteRetryLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(1000, ct);
                AttachEnabledRoutes();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Captured audio (capture rate) on the capture thread: fold to mono, 3:1 decimate (48 → 16 kHz)
    /// by averaging each 3-sample group (cheap box filter, good enough for speech), encode, resample
    /// when the capture is not at 48 kHz, and hand to the default conversation for routing.
    /// </summary>
    private void OnCapturedSamples(InputRoute route, float[] samples, int count, int channels, PcmResampler? resampler)
    {
        // The tap may still fire briefly after a route is disabled, because the flag is set before
        // Detach; this check drops those samples.
        if (!route.Enabled) return;
        // Read once into a local so a concurrent CloseAsync nulling the field cannot cause a null
        // dereference mid-callback.
        var conversation = _defaultConversation;
        if (conversation is null) return;

        // Trailing samples that do not fill a whole frame, and frames beyond a multiple of 3, are
        // dropped for this callback rather than carried over, so each call stands alone.
        var inMono = count / channels;
        var outFrames = inMono / 3;
        // Fewer than 3 mono frames cannot make one output sample, so short callbacks contribute
        // nothing.
        if (outFrames <= 0) return;

        var pcm = new byte[outFrames * 2];
        for (var o = 0; o < outFrames; o++)
        {
            float sum = 0;
            for (var k = 0; k < 3; k++)
            {
                var frame = o * 3 + k;
                float chSum = 0;
                for (var ch = 0; ch < channels; ch++) chSum += samples[frame * channels + ch];
                sum += chSum / channels;
            }
            var f = sum / 3f;
            // Clamping before scaling keeps loud captures from wrapping; scaling by 32767 keeps
            // +1.0 at 32767 and -1.0 at -32767. Example: f = 0.5 gives 16384 (rounded from
            // 16383.5), written as bytes 0x00, 0x40.
            var v = (int)MathF.Round(Math.Clamp(f, -1f, 1f) * 32767f);
            // Bytes are written low then high, the little-endian layout Sample reads back on the
            // output path.
            pcm[o * 2] = (byte)(v & 0xFF);
            pcm[o * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        conversation.IngestPcm(resampler?.Resample(pcm) ?? pcm);
    }

    // ---- Disposal ----

    public override async ValueTask DisposeAsync()
    {
        // Closing first releases routes, conversations and output before the base disposes.
        await CloseAsync();
        await base.DisposeAsync();
    }

    // ---- Route state ----

    private sealed class InputRoute(string sourceId)
    {
        private IDisposable? _tap;

        public string SourceId { get; } = sourceId;
        public string? SourceName { get; set; }
        /// <summary>
        /// Routes start enabled; SetRouteEnabled is the only path that switches them off.
        /// </summary>
        public volatile bool Enabled = true;

        public bool IsAttached => _tap is not null;

        public void Attach(IDisposable tap) => _tap = tap;

        public void Detach()
        {
            _tap?.Dispose();
            _tap = null;
        }
    }
}
