/*
 * Turns a stream of raw PCM chunks into a realtime voice conversation with an upstream model
 * session. IngestPcm queues chunks on a bounded channel. A pump task cuts them into fixed-size
 * frames, runs local VAD, gain tracking and barge-in detection, then feeds a SessionSupervisor
 * whose commands (open, pre-roll flush, append, close, state notices) ActuateAsync carries out. A
 * 250 ms tick loop advances the supervisor's timers and enforces the maximum session length.
 * Upstream events set the response flags, activity state, audio output, tool calls and transcript.
 * _sessionLock serialises session open and close, and DisposeAsync stops both loops before the
 * final close.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Ai.Voice;

public sealed class VoiceConversation : IAsyncDisposable
{
    /// <summary>
    /// Peak RMS below which the first ~150 frames heard before any session opened are reported as
    /// silent capture. FramePumpAsync compares it with the peak it saw over those frames.
    /// </summary>
    internal const double DeadCaptureRms = 50.0;

    /// <summary>
    /// The first 8 hex digits of a GUID in "N" format, which has 32 digits and no dashes.
    /// PublishEvent stamps it on every event as conversationId.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
    public string Label { get; }
    /// <summary>
    /// Read on every audio delta and every flush, so a change takes effect with the next event.
    /// When true, decoded audio also goes to PushLocalOutput and flushes call FlushLocalOutput.
    /// </summary>
    public bool LocalOutputEnabled { get; set; }

    /// <summary>
    /// Raised once per decoded audio delta with its raw PCM bytes. Exceptions thrown by handlers
    /// are swallowed.
    /// </summary>
    public event Action<byte[]>? ResponsePcm;
    /// <summary>
    /// Raised by FlushOutput when a response is cancelled or its session closes, so consumers can
    /// drop audio they have queued.
    /// </summary>
    public event Action? ResponseFlushed;
    public event Action<AgentActivity>? ActivityChanged;
    public event Action<string, string>? TranscriptCommitted;

    /// <summary>
    /// True only while an upstream object exists and reports itself open.
    /// </summary>
    public bool SessionActive => _upstream?.IsOpen == true;
    public bool ResponseActive => _responseActive;
    public VoiceSessionState SupervisorState => _supervisor.State;
    public AgentActivity Activity { get { lock (_activityLock) return _activity; } }

    private readonly VoiceConversationContext _ctx;
    private readonly ILogger _logger;
    private readonly SessionSupervisor _supervisor;
    private readonly LocalVadGate _vad;
    private readonly UplinkGain _gain = new();
    private readonly InterruptionConfig _interruption;
    private readonly SemaphoreSlim _sessionLock = new(1, 1);
    /// <summary>
    /// Holds at most 200 chunks. When the pump falls behind, the oldest chunk is dropped instead of
    /// blocking, so TryWrite in IngestPcm does not wait.
    /// </summary>
    private readonly Channel<byte[]> _incomingPcm = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(200) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly CancellationTokenSource _runCts = new();
    private readonly Task _pumpTask;
    private readonly Task _tickTask;

    private IVoiceUpstreamSession? _upstream;
    private AiSessionInfo? _activeSession;
    /// <summary>
    /// Tick count in milliseconds taken when the session opened. It is read and written with
    /// Interlocked because GetStatus and the tick loop run on other threads.
    /// </summary>
    private long _sessionOpenedAtMs;
    /// <summary>
    /// Set on the first successful open and never cleared. Once set, the pump stops the
    /// silent-capture check.
    /// </summary>
    private volatile bool _everOpenedSession;
    private volatile bool _responseActive;
    /// <summary>
    /// Set once a cancel has been sent for the current response. While it is set, audio deltas are
    /// dropped and barge-in detection pauses. response.created and the done events clear it.
    /// </summary>
    private bool _bargeCancelSent;
    /// <summary>
    /// Tick count of the last audio delta. The tick loop counts the next second after it as
    /// activity, so the supervisor does not time out while playback drains.
    /// </summary>
    private long _lastResponsePcmAtMs;
    /// <summary>
    /// True when an answer is expected but no audio has arrived yet, after speech_stopped or
    /// response.created. UpdateActivity maps it to Thinking.
    /// </summary>
    private volatile bool _responsePending;
    private readonly object _activityLock = new();
    private AgentActivity _activity = AgentActivity.Idle;
    /// <summary>
    /// Milliseconds of qualifying speech heard while a response plays. It is compared against
    /// MinSpeechMs to trigger a barge-in.
    /// </summary>
    private double _bargeSpeechMs;

    /// <summary>
    /// The transcript keeps only the newest 30 committed lines; older lines are dropped from the
    /// front.
    /// </summary>
    private const int TranscriptMaxLines = 30;
    private readonly LinkedList<string> _transcript = new();
    private readonly object _transcriptLock = new();
    /// <summary>
    /// Collects agent transcript deltas until a done event commits them. It is guarded by
    /// _transcriptLock.
    /// </summary>
    private string _pendingTranscriptLine = "";
    /// <summary>
    /// Kept as an int so DisposeAsync can test and set it atomically with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Both background loops start here and run until DisposeAsync cancels _runCts. Audio can
    /// therefore be ingested as soon as the object exists.
    /// </summary>
    internal VoiceConversation(VoiceConversationContext ctx, string label, bool localOutput, InterruptionConfig? interruption = null)
    {
        _ctx = ctx;
        _logger = ctx.Logger;
        Label = label;
        LocalOutputEnabled = localOutput;
        _interruption = interruption ?? InterruptionConfig.Default;
        _supervisor = new SessionSupervisor(ctx.SupervisorConfig);
        _vad = new LocalVadGate(250, ctx.Options.VadRmsThreshold);
        _pumpTask = Task.Run(() => FramePumpAsync(_runCts.Token));
        _tickTask = Task.Run(() => TickLoopAsync(_runCts.Token));
    }

    public void IngestPcm(byte[] pcm)
    {
        // Empty chunks and chunks that arrive after disposal are ignored. Chunks need not line up
        // with frames, because the pump reassembles them. The array is queued by reference, so the
        // caller must not reuse it.
        if (_disposed != 0 || pcm.Length == 0) return;
        _incomingPcm.Writer.TryWrite(pcm);
    }

    public async Task<bool> StopSessionAsync(CancellationToken ct = default)
    {
        // Returns false when there is no session. Otherwise it closes first, then resets the
        // supervisor to idle, so the next speech has to open a fresh session.
        if (_upstream is null) return false;
        await CloseUpstreamSessionAsync("stopped by operator");
        _supervisor.ResetToIdle();
        return true;
    }

    public Task<bool> AbortResponseAsync(CancellationToken ct = default) => CancelResponseAsync("operator abort", ct);

    private async Task<bool> CancelResponseAsync(string reason, CancellationToken ct = default)
    {
        var upstream = _upstream;
        // Does nothing and returns false without an upstream or an active response.
        if (upstream is null || !_responseActive) return false;
        // The flag is set before the flush and the awaited send, so audio deltas that arrive
        // during the await are already dropped by HandleAudioDelta.
        _bargeCancelSent = true;
        FlushOutput();
        await upstream.SendRawAsync("{\"type\":\"response.cancel\"}", ct);
        // Don't wait for response.done to drop the flag: events emitted by the cancelled
        // response can trail through the event pump, and a late response.done would then
        // clear _bargeCancelSent and cancel the next response too.
        _responseActive = false;
        _responsePending = false;
        // PublishEvent also mirrors response_ended into the message log as "Response received".
        PublishEvent("response_ended", new Dictionary<string, object?> { ["sessionId"] = _activeSession?.Id, ["reason"] = reason });
        UpdateActivity();
        return true;
    }

    public VoiceConversationStatus GetStatus()
    {
        List<string> transcript;
        // The transcript is copied under its lock so the status holds a stable snapshot.
        lock (_transcriptLock) transcript = _transcript.ToList();
        // Elapsed session time in seconds, or 0 when there is no session. For example, a session
        // opened 12,345 ms ago reports 12.3 after rounding.
        var seconds = _upstream is null ? 0 : (Environment.TickCount64 - Interlocked.Read(ref _sessionOpenedAtMs)) / 1000.0;
        return new VoiceConversationStatus(
            Id,
            Label,
            _supervisor.State.ToString().ToLowerInvariant(),
            _upstream?.IsOpen == true,
            _activeSession?.Id,
            Math.Round(seconds, 1),
            _ctx.Options.MaxSessionSeconds,
            _responseActive,
            transcript,
            Activity.ToString().ToLowerInvariant());
    }

    internal async Task PushSessionUpdateAsync(JsonElement sessionUpdate, CancellationToken ct)
    {
        var upstream = _upstream;
        // Silently does nothing when no session is open. The JSON is sent exactly as given.
        if (upstream is null || !upstream.IsOpen) return;
        await upstream.SendRawAsync(sessionUpdate.GetRawText(), ct);
    }

    // -------------------- frame pump --------------------

    private async Task FramePumpAsync(CancellationToken ct)
    {
        // Bytes left over from earlier chunks. Whole frames of FrameBytes are cut from the front
        // and any remainder waits for the next chunk. For example, a chunk of 2.5 frames yields
        // two frames and keeps half a frame.
        var leftover = new List<byte>();
        var statFrames = 0;
        double statPeakRms = 0;
        var statLastLogMs = Environment.TickCount64;
        // One-time diagnostic: a client whose connection is configured for playback only
        // (no recording mode) connects fine but sends pure silence. Call it out instead of
        // failing silently (RMS 0 = digital silence, unlike line noise).
        var silenceCheckFrames = 0;
        double silencePeakRms = 0;
        var warnedSilence = false;
        try
        {
            await foreach (var chunk in _incomingPcm.Reader.ReadAllAsync(ct))
            {
                leftover.AddRange(chunk);
                // Taken once per chunk, in seconds, so every frame cut from one chunk shares the
                // same timestamp. The VAD receives it in milliseconds.
                var now = Environment.TickCount64 / 1000.0;
                while (leftover.Count >= VoiceAgentConstants.FrameBytes)
                {
                    var frame = leftover.Take(VoiceAgentConstants.FrameBytes).ToArray();
                    leftover.RemoveRange(0, VoiceAgentConstants.FrameBytes);
                    var active = _vad.Feed(frame, now * 1000, _responseActive);
                    var frameRms = FrameRms(frame);
                    // Gain only learns from frames the VAD accepts that are also above its current
                    // threshold, so background noise does not move it.
                    if (active && frameRms > _vad.CurrentThreshold) _gain.ObserveSpeech(frameRms);
                    // The barge-in check runs before the supervisor sees the frame, so a cancel
                    // can start from the same frame.
                    MaybeBargeIn(active, frameRms);
                    // The supervisor turns each frame into zero or more commands, which run in
                    // order. A failing command is logged and the pump moves on, unless shutdown is
                    // under way.
                    foreach (var cmd in _supervisor.ProcessFrame(frame, active, now))
                    {
                        try { await ActuateAsync(cmd, ct); }
                        catch (Exception ex) when (!ct.IsCancellationRequested) { _logger.LogWarning(ex, "Voice actuate failed"); }
                    }
                    if (!warnedSilence && !_everOpenedSession)
                    {
                        silenceCheckFrames++;
                        silencePeakRms = Math.Max(silencePeakRms, FrameRms(frame));
                        // warnedSilence is set whatever the outcome, so this check runs only once
                        // per conversation even if the audio later turns silent.
                        if (silenceCheckFrames >= 150) // ~3 s of audio without a single session
                        {
                            warnedSilence = true;
                            if (silencePeakRms < DeadCaptureRms)
                            {
                                _logger.LogWarning(
                                    "Voice input on {Endpoint}/{Conversation}: received {Frames} frames over ~{Seconds:F0}s but peak RMS was only {Rms:F0} (speech needs > {Threshold:F0}) — no session has opened. The client is connected and sending audio, but it looks like silence: check its mic capture / audio session configuration.",
                                    _ctx.EndpointName, Label, silenceCheckFrames, silenceCheckFrames * VoiceAgentConstants.FrameMs / 1000.0, silencePeakRms, _vad.CurrentThreshold);
                                PublishEvent("input_silent", new Dictionary<string, object?> { ["frames"] = silenceCheckFrames, ["peakRms"] = Math.Round(silencePeakRms, 1) });
                            }
                        }
                    }
                    // Frame counts and peak RMS are gathered only while Debug logging is enabled,
                    // and are logged and reset about every 2 s.
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        statFrames++;
                        statPeakRms = Math.Max(statPeakRms, FrameRms(frame));
                        var nowMs = Environment.TickCount64;
                        if (nowMs - statLastLogMs >= 2000)
                        {
                            _logger.LogDebug(
                                "Voice input on {Endpoint}/{Conversation}: {Frames} frames in last {Ms} ms, peak RMS {Rms:F0} (VAD threshold {Threshold:F0}), supervisor {State}",
                                _ctx.EndpointName, Label, statFrames, nowMs - statLastLogMs, statPeakRms, _vad.CurrentThreshold, _supervisor.State);
                            statFrames = 0;
                            statPeakRms = 0;
                            statLastLogMs = nowMs;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Voice frame pump crashed on {Endpoint}/{Conversation}", _ctx.EndpointName, Label);
        }
    }

    private async Task TickLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A 250 ms period, so supervisor timeouts and the session limit resolve to roughly
                // a quarter second.
                await Task.Delay(250, ct);
                var now = Environment.TickCount64 / 1000.0;
                // Mid-response silence isn't user silence; pretend it's voice until the
                // response audio has fully drained locally.
                if (_responseActive || Environment.TickCount64 - Interlocked.Read(ref _lastResponsePcmAtMs) < 1000)
                {
                    _supervisor.NoteActivity(now);
                }
                // Tick lets the supervisor emit time-driven commands such as a silence close even
                // when no frames arrive.
                foreach (var cmd in _supervisor.Tick(now))
                {
                    try { await ActuateAsync(cmd, ct); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Voice actuate failed"); }
                }
                // Per-conversation max-session guard.
                if (_upstream is not null && _ctx.Options.MaxSessionSeconds > 0
                    && (Environment.TickCount64 - Interlocked.Read(ref _sessionOpenedAtMs)) / 1000.0 >= _ctx.Options.MaxSessionSeconds)
                {
                    _logger.LogInformation("Voice session on {Endpoint}/{Conversation} hit max length ({Max}s) — closing", _ctx.EndpointName, Label, _ctx.Options.MaxSessionSeconds);
                    await CloseUpstreamSessionAsync($"max session length ({_ctx.Options.MaxSessionSeconds}s) reached");
                    // The supervisor is reset as well, so it does not keep appending frames to the
                    // closed session.
                    _supervisor.ResetToIdle();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void MaybeBargeIn(bool vadActive, double frameRms)
    {
        // The speech counter resets whenever barge-in is off, nothing is playing, or a cancel is
        // already on its way.
        if (!_interruption.Enabled || !_responseActive || _bargeCancelSent) { _bargeSpeechMs = 0; return; }
        // Sensitivity 1.0 = local VAD threshold as-is; higher = more sensitive (quieter speech suffices).
        var sensitivity = Math.Clamp(_interruption.Sensitivity, 0.25, 4.0);
        // The threshold factor is 1/sensitivity, clamped to 0.5 to 4. Sensitivity 2.0 gives half
        // the VAD threshold and 0.25 gives four times it. Because of the clamp, any sensitivity
        // above 2 behaves like 2.
        var threshold = _vad.CurrentThreshold * Math.Clamp(1.0 / sensitivity, 0.5, 4.0);
        if (vadActive && frameRms >= threshold)
        {
            _bargeSpeechMs += VoiceAgentConstants.FrameMs;
            // The required duration is at least 40 ms. For example, with MinSpeechMs 200,
            // qualifying frames add FrameMs each until 200 is reached.
            if (_bargeSpeechMs >= Math.Max(40, _interruption.MinSpeechMs))
            {
                _logger.LogInformation("Barge-in on {Endpoint}/{Conversation}: {Ms:F0} ms of human speech (RMS {Rms:F0} ≥ {Threshold:F0}) while responding — cancelling the agent's response",
                    _ctx.EndpointName, Label, _bargeSpeechMs, frameRms, threshold);
                _bargeSpeechMs = 0;
                // The flag is set before the fire-and-forget cancel, so frames that follow cannot
                // trigger a second cancel.
                _bargeCancelSent = true;
                _ = CancelResponseAsync("human barge-in");
            }
        }
        else if (!vadActive)
        {
            _bargeSpeechMs = 0;
        }
    }

    private void UpdateActivity()
    {
        // Precedence runs Idle without a session, then Speaking, then Thinking, then Listening. An
        // Error set directly by SetActivity lasts only until the next call here.
        var next = _upstream is null ? AgentActivity.Idle
            : _responseActive ? AgentActivity.Speaking
            : _responsePending ? AgentActivity.Thinking
            : AgentActivity.Listening;
        SetActivity(next);
    }

    private void SetActivity(AgentActivity next)
    {
        // Only a real change is published. The event and the handler run outside the lock, and
        // handler exceptions are swallowed.
        lock (_activityLock)
        {
            if (_activity == next) return;
            _activity = next;
        }
        PublishEvent("agent_state", new Dictionary<string, object?> { ["state"] = next.ToString().ToLowerInvariant(), ["sessionId"] = _activeSession?.Id });
        try { ActivityChanged?.Invoke(next); } catch { }
    }

    // -------------------- actuation --------------------

    private async Task ActuateAsync(VoiceAgentCommand cmd, CancellationToken ct)
    {
        switch (cmd.Kind)
        {
            case VoiceCommandKind.OpenSession:
                try
                {
                    // A failed open notifies SessionOpenFailed, resets the supervisor and then
                    // closes. The close tears down anything assigned before the failure and
                    // returns early if _upstream was never set.
                    await OpenUpstreamSessionAsync(ct);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to open realtime session on {Endpoint}/{Conversation}", _ctx.EndpointName, Label);
                    _ctx.SessionOpenFailed?.Invoke(ex);
                    _supervisor.ResetToIdle();
                    await CloseUpstreamSessionAsync("open failed: " + ex.Message);
                }
                break;

            case VoiceCommandKind.FlushPreroll:
                // Buffered pre-roll frames pass through the current gain and are sent as one
                // batch. The command is ignored when there is no session or the payload has
                // another type.
                if (_upstream is not null && cmd.Payload is List<byte[]> preroll)
                    await _upstream.AppendManyAsync(preroll.Select(_gain.Apply).ToList(), ct);
                break;

            case VoiceCommandKind.Append:
                if (_upstream is { } appendUpstream && cmd.Payload is byte[] frame)
                    await appendUpstream.AppendPcmAsync(_gain.Apply(frame), ct);
                break;

            case VoiceCommandKind.CloseSession:
                // A close requested by the supervisor is always reported with the reason "silence
                // timeout".
                await CloseUpstreamSessionAsync("silence timeout");
                break;

            case VoiceCommandKind.NotifyState:
                PublishEvent("supervisor_state", new Dictionary<string, object?> { ["state"] = cmd.Payload });
                break;
        }
    }

    // -------------------- session lifecycle --------------------

    private async Task<List<(string Name, string Description, string ParametersSchemaJson)>> BuildToolListAsync(ToolPolicy policy, CancellationToken ct)
    {
        var tools = new List<(string, string, string)>();
        // Catalog tools are added only when the policy allows anything. Memory tools are added
        // whenever memory exists, regardless of policy.
        if (policy.AllowsAnything)
        {
            foreach (var tool in await _ctx.ToolCatalog.GetToolsAsync(policy, ct))
            {
                tools.Add((tool.Name, tool.Description, tool.ParametersJsonSchema));
            }
        }
        if (_ctx.Memory is not null) tools.AddRange(_ctx.Memory.GetToolDefinitions());
        return tools;
    }

    internal async Task<JsonElement> BuildSessionUpdateAsync(CancellationToken ct)
    {
        var baseInstructions = ShowAgentInstructions.Compose(_ctx.Options.SystemPrompt, true);
        // Memory, when present, wraps the composed base instructions. A null result is sent as an
        // empty string below.
        var instructions = _ctx.Memory?.ComposeSystemInstructions(baseInstructions) ?? baseInstructions;
        var tools = await BuildToolListAsync(_ctx.ToolPolicy(), ct);
        // The provider decides the session format. Only the non-OpenAI builder receives the
        // web-search flag.
        return VoiceLlmEndpoint.IsOpenAiProvider(_ctx.Options.Provider)
            ? OpenAiSessionBuilder.BuildSessionUpdate(_ctx.Options.Voice, instructions ?? "", tools, _ctx.Options.SpeechSpeed)
            : GrokSessionBuilder.BuildSessionUpdate(_ctx.Options.Voice, instructions ?? "", tools, _ctx.Options.SpeechSpeed, _ctx.Options.EnableWebSearch);
    }

    /// <summary>Recomputes instructions (context packet + memory) and tool catalog, and pushes them to
    /// the live upstream session so the model sees the current show state and any new memory/tools.</summary>
    internal async Task RefreshSessionConfigAsync(CancellationToken ct)
    {
        var upstream = _upstream;
        if (upstream is null || !upstream.IsOpen) return;
        // The session is checked before building, to skip the catalog lookup when there is none.
        // PushSessionUpdateAsync checks again because the session may close while building.
        var session = await BuildSessionUpdateAsync(ct);
        await PushSessionUpdateAsync(session, ct);
    }

    private async Task OpenUpstreamSessionAsync(CancellationToken ct)
    {
        await _sessionLock.WaitAsync(ct);
        try
        {
            // Opens are serialised by the lock. An open that arrives while a session already
            // exists does nothing.
            if (_upstream is not null) return;
            var session = await BuildSessionUpdateAsync(ct);
            var upstream = _ctx.UpstreamFactory(session);
            // Handlers are attached before OpenAsync so events raised during the open are not
            // missed. The Closed lambda captures this instance, which lets OnUpstreamClosedAsync
            // ignore stale ones.
            upstream.OnEvent += HandleUpstreamEvent;
            upstream.Closed += () => { _ = OnUpstreamClosedAsync(upstream); };
            await upstream.OpenAsync(ct);

            // _upstream is assigned only after OpenAsync succeeds, so a failed open leaves it
            // null.
            _upstream = upstream;
            _everOpenedSession = true;
            Interlocked.Exchange(ref _sessionOpenedAtMs, Environment.TickCount64);
            var aiSession = _ctx.Sessions.Start(_ctx.EndpointId, "voice", $"Realtime voice ({_ctx.Options.Model}) — " + Label);
            // If the operator cancels the tracked AI session, the upstream is closed.
            // CloseUpstreamSessionAsync then records it as failed because its token is cancelled.
            aiSession.Cts.Token.Register(() => _ = CloseUpstreamSessionAsync("aborted by operator"));
            _activeSession = aiSession;
            PublishEvent("session_started", new Dictionary<string, object?> { ["sessionId"] = aiSession.Id, ["model"] = _ctx.Options.Model, ["voice"] = _ctx.Options.Voice });
            _responsePending = false;
            UpdateActivity();
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    internal async Task CloseUpstreamSessionAsync(string reason)
    {
        await _sessionLock.WaitAsync();
        IVoiceUpstreamSession? upstream;
        AiSessionInfo? session;
        try
        {
            // Fields are swapped out under the lock and the slow teardown happens outside it. When
            // closes run at the same time, only the first one gets the upstream; the others return
            // at the null check.
            upstream = _upstream;
            _upstream = null;
            session = _activeSession;
            _activeSession = null;
        }
        finally
        {
            _sessionLock.Release();
        }
        if (upstream is null) return;
        // Closing mid-response flushes playback and ends the response with the reason
        // "session_closed".
        if (_responseActive)
        {
            _responseActive = false;
            FlushOutput();
            PublishEvent("response_ended", new Dictionary<string, object?> { ["sessionId"] = session?.Id, ["reason"] = "session_closed" });
        }
        await upstream.DisposeAsync();
        // The session is finished only while it is still "running": as failed if its token was
        // cancelled, otherwise as completed.
        if (session is not null && session.State == "running")
        {
            if (session.Cts.IsCancellationRequested) _ctx.Sessions.Fail(session, reason);
            else _ctx.Sessions.Complete(session, reason);
        }
        PublishEvent("session_ended", new Dictionary<string, object?> { ["sessionId"] = session?.Id, ["reason"] = reason });
        _responsePending = false;
        _bargeSpeechMs = 0;
        UpdateActivity();
    }

    private async Task OnUpstreamClosedAsync(IVoiceUpstreamSession upstream)
    {
        // Ignores close notices from an instance that is no longer current. This includes the
        // Closed raised while disposing, since _upstream is already null by then.
        if (!ReferenceEquals(_upstream, upstream)) return;
        await CloseUpstreamSessionAsync("connection closed");
        _supervisor.ResetToIdle();
    }

    private void FlushOutput()
    {
        if (LocalOutputEnabled) _ctx.FlushLocalOutput?.Invoke();
        try { ResponseFlushed?.Invoke(); } catch { }
    }

    // -------------------- upstream event handling --------------------

    private void HandleUpstreamEvent(JsonDocument doc)
    {
        try
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl)) return;
            var type = typeEl.GetString() ?? "";
            // Both the older and newer event names are accepted for audio and transcripts.
            // Exceptions from any case are logged here and not rethrown to the upstream.
            switch (type)
            {
                case "response.output_audio.delta":
                case "response.audio.delta":
                    HandleAudioDelta(root);
                    break;
                case "response.created":
                    // A new response clears the cancel flag so its audio plays. It is marked
                    // pending only if nothing is already speaking.
                    _bargeCancelSent = false;
                    if (!_responseActive) { _responsePending = true; UpdateActivity(); }
                    break;
                case "response.output_audio.done":
                case "response.audio.done":
                case "response.done":
                    // The guard makes response_ended publish once, even when both an audio done
                    // and response.done arrive for the same response.
                    if (_responseActive || _responsePending)
                    {
                        _responseActive = false;
                        _responsePending = false;
                        _bargeCancelSent = false;
                        _bargeSpeechMs = 0;
                        PublishEvent("response_ended", new Dictionary<string, object?> { ["sessionId"] = _activeSession?.Id, ["reason"] = "completed" });
                        UpdateActivity();
                    }
                    break;
                case "input_audio_buffer.speech_started":
                    // The user started talking, so no answer is pending any more.
                    _responsePending = false;
                    UpdateActivity();
                    // Optional server-VAD-driven barge-in when not using local detection.
                    if (_ctx.Options.BargeInCancel && _responseActive && !_bargeCancelSent)
                        _ = CancelResponseAsync("model-detected barge-in");
                    break;
                case "input_audio_buffer.speech_stopped":
                    if (!_responseActive) { _responsePending = true; UpdateActivity(); }
                    break;
                case "response.function_call_arguments.done":
                    HandleToolCall(root);
                    break;
                case "response.output_audio_transcript.delta":
                case "response.audio_transcript.delta":
                    if (root.TryGetProperty("delta", out var delta)) AppendTranscriptDelta(delta.GetString() ?? "");
                    break;
                case "response.output_audio_transcript.done":
                case "response.audio_transcript.done":
                    CommitTranscriptLine("agent", root.TryGetProperty("transcript", out var full) ? full.GetString() : null);
                    break;
                case "conversation.item.input_audio_transcription.completed":
                    if (root.TryGetProperty("transcript", out var userText)) CommitTranscriptLine("user", userText.GetString());
                    break;
                case "error":
                    // Uses error.message when present, otherwise the raw error object, otherwise a
                    // fixed text.
                    var message = root.TryGetProperty("error", out var err)
                        ? (err.TryGetProperty("message", out var msg) ? msg.GetString() ?? "unknown" : err.GetRawText())
                        : "unknown realtime error";
                    _logger.LogWarning("Realtime error on {Endpoint}/{Conversation}: {Error}", _ctx.EndpointName, Label, message);
                    SetActivity(AgentActivity.Error);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to handle realtime event on {Endpoint}/{Conversation}", _ctx.EndpointName, Label);
        }
    }

    private void HandleAudioDelta(JsonElement root)
    {
        // Reads the base64 audio from "delta", or else from "audio".
        string? b64 = root.TryGetProperty("delta", out var d) ? d.GetString()
            : root.TryGetProperty("audio", out var a) ? a.GetString() : null;
        if (string.IsNullOrEmpty(b64)) return;
        // Audio arriving after a cancel belongs to the cancelled response and is dropped until
        // the next response is created.
        if (_bargeCancelSent) return;
        // The first delta of a response switches to Speaking and publishes response_started.
        if (!_responseActive)
        {
            _responseActive = true;
            _responsePending = false;
            _bargeCancelSent = false;
            _bargeSpeechMs = 0;
            PublishEvent("response_started", new Dictionary<string, object?> { ["sessionId"] = _activeSession?.Id });
            UpdateActivity();
        }
        // Convert.FromBase64String throws FormatException on bad input, and the catch in
        // HandleUpstreamEvent logs it.
        var pcm = Convert.FromBase64String(b64);
        // The time is updated for the tick loop's one-second drain window.
        Interlocked.Exchange(ref _lastResponsePcmAtMs, Environment.TickCount64);
        try { ResponsePcm?.Invoke(pcm); } catch { }
        if (LocalOutputEnabled) _ctx.PushLocalOutput?.Invoke(pcm);
    }

    private void HandleToolCall(JsonElement root)
    {
        var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        // When call_id is missing, a random id is used.
        var callId = root.TryGetProperty("call_id", out var cid) ? cid.GetString() ?? Guid.NewGuid().ToString("N") : Guid.NewGuid().ToString("N");
        // Arguments may arrive as a JSON string or as an object. When they are absent, "{}" is
        // used.
        var argsJson = root.TryGetProperty("arguments", out var args)
            ? (args.ValueKind == JsonValueKind.String ? args.GetString() ?? "{}" : args.GetRawText())
            : "{}";
        var session = _activeSession;
        if (session is not null) session.ToolCalls++;
        PublishEvent("tool_called", new Dictionary<string, object?> { ["sessionId"] = session?.Id, ["tool"] = name, ["arguments"] = argsJson });
        // The tool runs on the thread pool so the event handler returns at once.
        // CancellationToken.None lets the call finish even if the conversation is shutting down.
        _ = Task.Run(async () =>
        {
            string output;
            try
            {
                // Memory handles the call only when it is enabled and recognises the name. Every
                // other call, including memory tool names while memory is disabled, goes to
                // ToolInvoker with the current policy.
                if (_ctx.Memory is { Enabled: true } memory && memory.IsMemoryTool(name))
                {
                    var (result, changed) = await memory.HandleToolCallAsync(name, argsJson, CancellationToken.None);
                    output = result.Ok ? result.OutputJson : JsonSerializer.Serialize(new { error = result.Error });
                    var toolSucceeded = result.Ok;
                    if (changed)
                    {
                        PublishEvent("memory_updated", new Dictionary<string, object?> { ["sessionId"] = session?.Id, ["tool"] = name, ["totalCharacters"] = memory.Notes.Length });
                        if (_ctx.MemoryUpdated is not null)
                        {
                            try { await _ctx.MemoryUpdated(CancellationToken.None); }
                            catch (Exception ptEx) { _logger.LogWarning(ptEx, "Failed to push refreshed memory instructions on {Endpoint}", _ctx.EndpointName); }
                        }
                    }
                    _ctx.MessageLog?.Write(_ctx.EndpointId, toolSucceeded ? "Info" : "Warning", $"Tool result ({name}): {Truncate(output, 500)}");
                    PublishEvent("tool_result", new Dictionary<string, object?> { ["sessionId"] = session?.Id, ["tool"] = name, ["ok"] = toolSucceeded, ["result"] = output });
                }
                else
                {
                    var result = await _ctx.ToolInvoker.InvokeAsync(name, argsJson, _ctx.ToolPolicy(), "llm:" + _ctx.EndpointId, CancellationToken.None);
                    // A failure is returned to the model as {"error": message} in place of output.
                    output = result.Ok ? result.OutputJson : JsonSerializer.Serialize(new { error = result.Error });
                    _ctx.MessageLog?.Write(_ctx.EndpointId, result.Ok ? "Info" : "Warning", $"Tool result ({name}): {Truncate(output, 500)}");
                    PublishEvent("tool_result", new Dictionary<string, object?> { ["sessionId"] = session?.Id, ["tool"] = name, ["ok"] = result.Ok, ["result"] = output });
                }
            }
            catch (Exception ex)
            {
                output = JsonSerializer.Serialize(new { error = ex.Message });
                _ctx.MessageLog?.Write(_ctx.EndpointId, "Error", $"Tool result ({name}) failed: {Truncate(ex.Message, 500)}");
                PublishEvent("tool_result", new Dictionary<string, object?> { ["sessionId"] = session?.Id, ["tool"] = name, ["ok"] = false, ["result"] = ex.Message });
            }
            var upstream = _upstream;
            // If the session closed while the tool ran, the result is dropped.
            if (upstream is null) return;
            try
            {
                await upstream.SendRawAsync(JsonSerializer.Serialize(new
                {
                    type = "conversation.item.create",
                    item = new { type = "function_call_output", call_id = callId, output }
                }), CancellationToken.None);
                // response.create asks the model to continue with the tool output in hand.
                await upstream.SendRawAsync("{\"type\":\"response.create\"}", CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to return tool output on {Endpoint}/{Conversation}", _ctx.EndpointName, Label);
            }
        });
    }

    private void AppendTranscriptDelta(string delta)
    {
        lock (_transcriptLock) _pendingTranscriptLine += delta;
    }

    private void CommitTranscriptLine(string speaker, string? fullText)
    {
        string text;
        lock (_transcriptLock)
        {
            // Full text from the done event wins over accumulated deltas. The pending buffer is
            // cleared in either case, including on user commits. For example, deltas "Hel" and "lo
            // " with no full transcript commit "agent: Hello".
            var candidate = !string.IsNullOrWhiteSpace(fullText) ? fullText! : _pendingTranscriptLine;
            _pendingTranscriptLine = "";
            if (string.IsNullOrWhiteSpace(candidate)) return;
            text = candidate.Trim();
            _transcript.AddLast(speaker + ": " + text);
            while (_transcript.Count > TranscriptMaxLines) _transcript.RemoveFirst();
        }
        PublishEvent("transcript", new Dictionary<string, object?> { ["speaker"] = speaker, ["text"] = text });
        try { TranscriptCommitted?.Invoke(speaker, text); } catch { }
    }

    private void PublishEvent(string eventId, Dictionary<string, object?> payload)
    {
        // The payload dictionary is changed in place, adding the conversation id and label before
        // publishing.
        payload["conversationId"] = Id;
        payload["conversation"] = Label;
        _ctx.Events.Publish(_ctx.EndpointId, eventId, payload);
        switch (eventId)
        {
            case "transcript":
                // Only user transcript lines are mirrored to the message log, prefixed "Prompt: "
                // and cut to 500 characters.
                if (string.Equals(payload.GetValueOrDefault("speaker")?.ToString(), "user", StringComparison.OrdinalIgnoreCase))
                    _ctx.MessageLog?.Write(_ctx.EndpointId, "Info", "Prompt: " + Truncate(payload.GetValueOrDefault("text")?.ToString() ?? "", 500));
                break;
            case "tool_called":
                _ctx.MessageLog?.Write(_ctx.EndpointId, "Info", $"Tool called: {payload.GetValueOrDefault("tool")}({Truncate(payload.GetValueOrDefault("arguments")?.ToString() ?? "", 500)})");
                break;
            case "response_ended":
                _ctx.MessageLog?.Write(_ctx.EndpointId, "Info", "Response received");
                break;
        }
    }

    private static string Truncate(string value, int maxLength)
        => value.Length <= maxLength ? value : value[..maxLength] + "…";

    private static double FrameRms(byte[] frame)
    {
        long sum = 0;
        // Reads 16-bit samples in the machine's byte order. An odd trailing byte is ignored.
        for (var i = 0; i + 1 < frame.Length; i += 2)
        {
            var s = BitConverter.ToInt16(frame, i);
            sum += (long)s * s;
        }
        // Count is at least 1, so an empty frame returns 0 instead of dividing by zero. For
        // example, samples 3 and -4 give a sum of 25 over 2 samples, so the result is sqrt(12.5) ≈
        // 3.54.
        var count = Math.Max(1, frame.Length / 2);
        return Math.Sqrt((double)sum / count);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _runCts.Cancel();
        // Completing the writer makes later TryWrite calls fail, and the pump's read loop can end.
        _incomingPcm.Writer.TryComplete();
        await CloseUpstreamSessionAsync("conversation closed");
        // Each loop gets up to 2 s to stop. Timeouts and errors are swallowed, so disposal always
        // goes on to release the CTS and lock.
        try { await _pumpTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        try { await _tickTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        _runCts.Dispose();
        _sessionLock.Dispose();
    }
}
