using System.Collections.Concurrent;
using System.Diagnostics;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Resolume;

/// <summary>
/// Drives a Resolume Arena composition clip so it tracks the TimecodeSlot playhead.
/// The playhead picks the clip (and its in point) from the configured mappings;
/// one mapping is active at a time.
///
/// Transport commands (PlayDirection) are sent only on real transitions; the
/// absolute Transport.Position is corrected from the loop tick. Slot state
/// changes get an immediate transport reaction from cached parameter ids.
/// </summary>
public class ResolumeRestEndpoint : EndpointBase, IControlEndpoint, ITimecodeSlotOutput
{
    private readonly TimecodeSlotManager _slotManager;
    private readonly IResolumeRestClient _client;
    private readonly ILogger<ResolumeRestEndpoint>? _logger;
    private volatile ResolumeConnectionStatus? _connectionStatus;

    // Change detection for the event-driven transport update: SlotUpdated fires
    // nearly every UDP packet, so we only act on actual slot state changes.
    private SlotState? _lastSlotState;

    // The slot this endpoint drives. Set when a router delegates a timecode
    // signal/workspace to this endpoint via ReceiveTimecodeAsync; takes
    // precedence over WatchSlotNumber. `volatile` so a delivery from one task
    // is visible when read from another (SlotUpdated handler, the loop tick).
    private volatile string? _routedSlotId;

    public ResolumeConfiguration Settings { get; }

    /// <summary>
    /// 1-based number of the slot this endpoint drives. ≤ 0 = first slot.
    /// </summary>
    public int WatchSlotNumber { get; }

    /// <summary>Host of the Resolume Arena instance (for UI/config surfacing).</summary>
    public string Host => Settings.Host;

    /// <summary>REST port of the Resolume instance (for UI/config surfacing).</summary>
    public int RestPort => Settings.RestPort;

    public override EndpointKind Kind => EndpointKind.Resolume;
    public override EndpointDirection Direction => EndpointDirection.Output;
    public override string ProviderType => "resolume-rest";

    /// <summary>
    /// Port of the endpoint — the REST port of the Resolume instance.
    /// </summary>
    public int Port => Settings.RestPort;

    /// <summary>Most recent reachability snapshot (for UI / API surfacing).</summary>
    public ResolumeConnectionStatus? ConnectionStatus => _connectionStatus;

    // ==================== Loop state ====================

    private readonly TimeSpan _tickInterval = TimeSpan.FromMilliseconds(100);
    private readonly TimeSpan _clipStateTtl = TimeSpan.FromMilliseconds(1000);
    private readonly ConcurrentDictionary<string, CachedClipState> _clipCache = new();

    // Last play direction applied per clip, keyed "layer:clip" — avoids re-sending
    // PlayDirection on every tick; only real transitions cost a REST call.
    private readonly ConcurrentDictionary<string, ClipPlayDirection> _lastDirectionByClip = new();

    // Discovered transport info per clip, cached from the last clip-state read.
    private readonly ConcurrentDictionary<string, ClipTransportInfo> _clipTransportInfo = new();

    // Per-mapping arming for the clip auto-connect: the window start value is
    // armed once when the mapping becomes active and consumed on connect, so the
    // endpoint never overrides a manual disconnect while that mapping stays active.
    private readonly ConcurrentDictionary<string, long> _autoConnectArmedWindow = new();

    private readonly ConcurrentDictionary<string, ClipMappingLiveState> _liveStates = new();

    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    // The loop tick and the slot-transition task both run the body — serialize
    // them so a transition can't be stepped on by a concurrent tick.
    private readonly SemaphoreSlim _processGate = new(1, 1);

    public ResolumeRestEndpoint(
        TimecodeSlotManager slotManager, IResolumeRestClient client,
        string host, int restPort = 8080, int watchSlotNumber = 1,
        int globalOffsetMs = 0, int driftToleranceMs = 100, int maxTrustedRttMs = 100,
        List<ClipMapping>? clipMappings = null, string? name = null,
        ILogger<ResolumeRestEndpoint>? logger = null)
        : base(name ?? "Resolume Clip Sync")
    {
        _slotManager = slotManager;
        _client = client;
        _logger = logger;
        WatchSlotNumber = watchSlotNumber;

        Settings = new ResolumeConfiguration
        {
            Name = Name,
            Host = host,
            RestPort = restPort,
            GlobalOffsetMs = globalOffsetMs,
            GlobalDriftToleranceMs = driftToleranceMs,
            MaxTrustedRttMs = maxTrustedRttMs,
            ClipMappings = clipMappings ?? new List<ClipMapping>()
        };

        RefreshConfigSnapshot();
    }

    private void RefreshConfigSnapshot()
    {
        Config = new Dictionary<string, object?>
        {
            ["Host"] = Settings.Host,
            ["RestPort"] = Settings.RestPort,
            ["WatchSlotNumber"] = WatchSlotNumber,
            ["GlobalOffsetMs"] = Settings.GlobalOffsetMs,
            ["DriftToleranceMs"] = Settings.GlobalDriftToleranceMs,
            ["MaxTrustedRttMs"] = Settings.MaxTrustedRttMs,
            ["MappingCount"] = GetEffectiveMappings().Count
        };
    }

    // ==================== Lifecycle ====================

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        // Subscribed before the loop starts; the handler checks IsOpen, so updates before
        // base.OpenAsync completes are ignored.
        _slotManager.SlotUpdated += OnSlotUpdated;

        _loopCts = new CancellationTokenSource();
        _loopTask = Task.Run(() => RunLoopAsync(_loopCts.Token));

        _logger?.LogInformation("Resolume REST endpoint opened → {Host}:{Port} (slot {Slot}, {Mappings} mapping(s))",
            Settings.Host, Settings.RestPort, WatchSlotNumber, Settings.ClipMappings.Count);

        await base.OpenAsync(ct);
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Unsubscribed first so no new fast-path reaction starts while the loop is shut down;
        // reactions already queued observe the cancelled token.
        _slotManager.SlotUpdated -= OnSlotUpdated;

        if (_loopCts != null)
        {
            _loopCts.Cancel();
            if (_loopTask != null)
            {
                // Awaiting the loop before disposing the token source keeps the loop from touching
                // a disposed source.
                try { await _loopTask; } catch (OperationCanceledException) { }
            }
            _loopCts.Dispose();
            _loopCts = null;
            _loopTask = null;
        }

        _logger?.LogInformation("Resolume REST endpoint closed");
        await base.CloseAsync(ct);
    }

    public override async Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        if (!IsOpen) return Health;

        var productName = await _client.TestConnectionAsync(Settings.Host, Settings.RestPort, ct);
        var health = productName != null
            ? EndpointHealth.Healthy($"Connected to {productName} at {Settings.Host}:{Settings.RestPort}")
            : EndpointHealth.Degraded($"Resolume unreachable at {Settings.Host}:{Settings.RestPort}");

        SetHealth(health);
        return health;
    }

    /// <summary>
    /// The mapping list the loop actually uses. When the watched slot carries a
    /// Resolume output config bound to this endpoint with time ranges, those
    /// ranges become the mappings; otherwise Settings.ClipMappings is used.
    /// </summary>
    private IReadOnlyList<ClipMapping> GetEffectiveMappings()
    {
        var cfg = ResolveWatchedSlot()?.ResolumeOutputConfig;
        // Slot ranges only apply when bound to this endpoint's id and non-empty; otherwise the
        // edited settings list is used.
        if (cfg != null && cfg.EndpointId == Id && cfg.Ranges.Count > 0)
            return cfg.Ranges.Select(r => new ClipMapping
            {
                Id = r.Id,
                Title = r.ClipName ?? string.Empty,
                Layer = r.Row,
                Clip = r.Col,
                WindowStartMs = (long)(r.StartTime * 1000.0),
                WindowLengthMs = (long)((r.EndTime - r.StartTime) * 1000.0),
                AutoConnectClip = r.AutoActivate,
                AutoConnectColumn = r.AutoActivateColumn,
                MediaOffsetMs = (long)(r.ClipOffset * 1000.0)
            }).ToList();
        return Settings.ClipMappings;
    }

    /// <summary>Replaces the clip mapping list (API edit). Live states of removed mappings are dropped.
    /// When slot-bound routes are active, the loop uses GetEffectiveMappings() — the override
    /// is only the fallback and the shape the editing UI reads/writes.</summary>
    public void ReplaceMappings(List<ClipMapping> mappings)
    {
        Settings.ClipMappings = mappings;
        var ids = mappings.Select(m => m.Id).ToHashSet();
        // Only live and arming state is keyed by mapping id; the clip caches are keyed by layer
        // and clip and are kept.
        foreach (var key in _liveStates.Keys.Where(k => !ids.Contains(k)).ToList())
            _liveStates.TryRemove(key, out _);
        foreach (var key in _autoConnectArmedWindow.Keys.Where(k => !ids.Contains(k)).ToList())
            _autoConnectArmedWindow.TryRemove(key, out _);
        RefreshConfigSnapshot();
    }

    /// <summary>
    /// Re-targets the endpoint at a different Resolume instance. Caches are
    /// cleared since positions and parameter ids belong to the old instance.
    /// </summary>
    public void UpdateTarget(string host, int restPort)
    {
        Settings.Host = host;
        Settings.RestPort = restPort;
        // Direction history belongs to the old instance and is cleared too.
        _clipCache.Clear();
        _lastDirectionByClip.Clear();
        _clipTransportInfo.Clear();
        RefreshConfigSnapshot();
        _logger?.LogInformation("Resolume REST target updated → {Host}:{Port}", host, restPort);
    }

    /// <summary>
    /// Nudges the global offset by <paramref name="deltaMs"/> (±step from API/UI).
    /// Returns the new offset.
    /// </summary>
    public int NudgeOffset(int deltaMs)
    {
        Settings.GlobalOffsetMs += deltaMs;
        RefreshConfigSnapshot();
        return Settings.GlobalOffsetMs;
    }

    /// <summary>Sets the global offset (API/UI). Returns the new offset.</summary>
    public int SetOffset(int offsetMs)
    {
        Settings.GlobalOffsetMs = offsetMs;
        RefreshConfigSnapshot();
        return Settings.GlobalOffsetMs;
    }

    /// <summary>Reachability probe for UI/API.</summary>
    public Task<string?> TestConnectionAsync(CancellationToken ct = default)
        => _client.TestConnectionAsync(Settings.Host, Settings.RestPort, ct);

    // ==================== Composition map (UI) ====================

    /// <summary>
    /// The current Resolume composition (layers → clips, each with its in/out window
    /// lists) for the usage-map UI. Throws when Resolume is unreachable.
    /// </summary>
    public Task<ResolumeComposition> GetCompositionAsync(CancellationToken ct = default)
        => _client.GetCompositionAsync(Settings.Host, Settings.RestPort, ct);

    // ==================== Direct clip control (UI / show mode) ====================

    /// <summary>
    /// Full live state of one composition clip (position, duration, play direction,
    /// on-screen status), read directly from Resolume.
    /// </summary>
    public Task<ResolumeClipState> GetClipStateAsync(
        int layer, int clip, CancellationToken ct = default)
        => _client.GetClipStateAsync(Settings.Host, Settings.RestPort, layer, clip, ct);

    /// <summary>The clip's host thumbnail (PNG bytes) for button previews.</summary>
    public Task<ResolumeThumbnail> GetClipThumbnailAsync(
        int layer, int clip, CancellationToken ct = default)
        => _client.GetClipThumbnailAsync(Settings.Host, Settings.RestPort, layer, clip, ct);

    /// <summary>Direct clip connect/disconnect (show-mode trigger buttons). Cache is invalidated.</summary>
    public async Task ConnectClipAsync(int layer, int clip, bool connect, CancellationToken ct = default)
    {
        await _client.ConnectClipAsync(Settings.Host, Settings.RestPort, layer, clip, connect, ct);
        InvalidateCache(layer, clip);
    }

    /// <summary>Direct clip trigger — connect the clip, the operator playing it back.</summary>
    public Task TriggerClipAsync(int layer, int clip, CancellationToken ct = default)
        => ConnectClipAsync(layer, clip, true, ct);

    /// <summary>
    /// Direct clip clear — disconnect it from the layer (stopped and off screen)
    /// without deleting the clip slot.
    /// </summary>
    public async Task ClearClipAsync(int layer, int clip, CancellationToken ct = default)
    {
        await _client.ClearClipAsync(Settings.Host, Settings.RestPort, layer, clip, ct);
        InvalidateCache(layer, clip);
    }

    /// <summary>Direct column trigger (one command triggers the whole column).</summary>
    public Task TriggerColumnAsync(int column, CancellationToken ct = default)
        => _client.ConnectColumnAsync(Settings.Host, Settings.RestPort, column, ct);

    /// <summary>
    /// Direct layer clear — sends a disconnect for the layer with clip index 0.
    /// </summary>
    public Task ClearLayerAsync(int layer, CancellationToken ct = default)
        => _client.DisconnectClipAsync(Settings.Host, Settings.RestPort, layer, 0, ct);

    /// <summary>
    /// Direct composition clear — disables every source on every layer/clip in one
    /// bulk request (the "Remove clips from layers" UI button). Cache cleared.
    /// </summary>
    public async Task ClearCompositionAsync(CancellationToken ct = default)
    {
        await _client.DisconnectAllAsync(Settings.Host, Settings.RestPort, ct);
        _clipCache.Clear();
        // After a bulk disconnect, directions sent before are no longer reliable, so clearing them
        // lets the next transition be sent again.
        _lastDirectionByClip.Clear();
        _clipTransportInfo.Clear();
    }

    /// <summary>Live state of each active mapping — for the Resolume output panel.</summary>
    public IReadOnlyList<ClipMappingLiveState> GetLiveStates()
        => _liveStates.Values.OrderBy(s => s.MappingId).ToList();

    // ==================== Slot resolution ====================

    /// <summary>
    /// The slot object this endpoint drives: routed slot (from the router)
    /// first, then the configured WatchSlotNumber (≤ 0 = first slot).
    /// </summary>
    private TimecodeSlot? ResolveWatchedSlot()
    {
        // Read once so a routing change mid-call cannot split the lookup between two slots.
        var routedId = _routedSlotId; // local copy — read once per tick
        // A routed id takes precedence even when the slot manager no longer knows it, in which
        // case the result is null.
        if (routedId != null) return _slotManager.GetSlot(routedId);
        return WatchSlotNumber > 0
            ? _slotManager.GetByNumber(WatchSlotNumber)
            : _slotManager.Slots.FirstOrDefault();
    }

    /// <summary>
    /// Router entry point: a timecode signal/workspace targeting this endpoint
    /// pins the slot to drive. The slot loop tick reads the bonded slot's clock
    /// either way; this only records WHICH slot drives this endpoint.
    /// </summary>
    public Task ReceiveTimecodeAsync(Timecode tc, FrameRate frameRate, TimecodeSlot slot,
        CancellationToken ct = default)
    {
        _routedSlotId = slot.Id;
        return Task.CompletedTask;
    }

    // ==================== Event-driven transport ====================

    private void OnSlotUpdated(object? sender, TimecodeSlot slot)
    {
        if (!IsOpen) return;

        // Only the watched slot matters.
        if (slot.Id != ResolveWatchedSlot()?.Id) return;

        var previousState = _lastSlotState;
        _lastSlotState = slot.State;
        // The first update after open only records the state: with no previous value nothing
        // counts as a change, so opening mid-show sends no command.
        var stateChanged = previousState.HasValue && previousState != slot.State;

        if (!stateChanged) return;
        // A change to Stopped sends no transport command; the tick and transition paths also
        // return early on Stopped.
        if (slot.State == SlotState.Stopped) return;

        var running = slot.IsRunning; // Running or Frozen
        // The loop token is taken so closing the endpoint cancels a pending reaction; before open
        // or after close the reaction runs without cancellation.
        var ct = _loopCts?.Token ?? CancellationToken.None;

        // React off the datagram listener thread, straight away.
        _ = Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var commanded = await DriveTransportImmediateAsync(running, ct);
                _logger?.LogInformation(
                    "Resolume transport fast-path ({State}): {Commanded} clip(s) commanded in {ElapsedMs} ms",
                    running ? "play" : "pause/stop", commanded, sw.ElapsedMilliseconds);

                // Position correction + discovery catch-up.
                await ProcessTransitionAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogError(ex, "Error reacting to slot state change");
            }
        });
    }

    /// <summary>
    /// DJ-style minimum path on a play/pause event: from the slot timecode and the
    /// cached play direction only — no Resolume HTTP round-trip. Clips whose
    /// transport was never discovered inline are left to the loop's discovery pass.
    /// </summary>
    private async Task<int> DriveTransportImmediateAsync(bool running, CancellationToken ct)
    {
        var slot = ResolveWatchedSlot();
        if (slot == null) return 0;
        long timeMs = slot.CurrentTimecode.ToMilliseconds(slot.FrameRate);

        var mapping = ResolumeSyncCalculator.SelectMapping(GetEffectiveMappings(), timeMs);
        if (mapping == null) return 0;

        var key = ClipKey(mapping.Layer, mapping.Clip);
        // A play-direction id of 0 means it was never learned; the clip is left for the loop,
        // whose read fills the cache.
        if (!_clipTransportInfo.TryGetValue(key, out var info) ||
            info.PlayDirectionParameterId == 0)
        {
            _logger?.LogDebug("Fast-path: no cached transport info for clip {Layer}/{Clip} — deferring to loop",
                mapping.Layer, mapping.Clip);
            return 0;
        }

        // A clip that is off screen has nothing to play — don't start its transport.
        if (!info.IsActiveOnScreen) return 0;

        var desired = running ? ClipPlayDirection.Forward : ClipPlayDirection.Paused;
        // Shares the per-clip direction cache with the loop, so whichever path sends first
        // suppresses the duplicate from the other.
        if (_lastDirectionByClip.TryGetValue(key, out var lastDirection) && lastDirection == desired)
            return 0;

        await _client.SetPlayDirectionAsync(Settings.Host, Settings.RestPort,
            info.PlayDirectionParameterId, desired, ct);
        _lastDirectionByClip[key] = desired;
        // After a command the cached read is dropped so the next step reads the clip's new
        // transport state.
        InvalidateCache(mapping.Layer, mapping.Clip);
        return 1;
    }

    // ==================== The sync loop ====================

    private async Task RunLoopAsync(CancellationToken ct)
    {
        _logger?.LogInformation("Resolume sync loop started");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogError(ex, "Error in Resolume sync loop");
            }

            try
            {
                // A cancelled delay ends the loop; a cancelled TickAsync propagates out of
                // RunLoopAsync, which CloseAsync catches.
                await Task.Delay(_tickInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger?.LogInformation("Resolume sync loop stopped");
    }

    /// <summary>One slot → action step. Gated by endpoint state: no REST traffic at all while disabled or stopped.</summary>
    internal async Task TickAsync(CancellationToken ct)
    {
        var slot = ResolveWatchedSlot();
        // Checked before taking the gate, so a disabled endpoint or stopped slot makes no REST
        // call and never waits on the gate.
        if (slot == null || !Settings.Enabled || slot.State == SlotState.Stopped) return;

        // Serializes with ProcessTransitionAsync; both read shared caches and send commands that
        // must not interleave.
        await _processGate.WaitAsync(ct);
        try
        {
            await ProcessConfigurationAsync(
                slot.CurrentTimecode.ToMilliseconds(slot.FrameRate), slot.IsRunning,
                slot.State == SlotState.Stopped, ct);
        }
        finally
        {
            _processGate.Release();
        }
    }

    /// <summary>
    /// Transition reaction: run the same processing now instead of waiting for the next
    /// tick — a forwarded play/pause event should always get a quick reaction.
    /// </summary>
    private async Task ProcessTransitionAsync(CancellationToken ct)
    {
        var slot = ResolveWatchedSlot();
        if (slot == null || !Settings.Enabled || slot.State == SlotState.Stopped) return;

        await _processGate.WaitAsync(ct);
        try
        {
            await ProcessConfigurationAsync(
                slot.CurrentTimecode.ToMilliseconds(slot.FrameRate), slot.IsRunning,
                slot.State == SlotState.Stopped, ct);
        }
        finally
        {
            _processGate.Release();
        }
    }

    /// <summary>One processing step: pick the mapping for slotMs, read the clip, command transport + position.</summary>
    private async Task ProcessConfigurationAsync(long slotMs, bool running, bool stopped, CancellationToken ct)
    {
        if (stopped) return;

        var config = Settings;
        var activeMappings = GetEffectiveMappings();

        var active = ResolumeSyncCalculator.SelectMapping(activeMappings, slotMs);

        // Auto-connect arming is per active window: once the slot leaves a
        // mapping's window its armed flag resets, so re-entering the window (a
        // new loop iteration) connects once again.
        foreach (var m in activeMappings)
            if (active == null || m.Id != active.Id)
                _autoConnectArmedWindow.TryRemove(m.Id, out _);

        // Publish "no mapping" state so the control frontend doesn't show stale
        // states when running outside a window.
        foreach (var m in activeMappings)
        {
            if (active != null && m.Id == active.Id) continue;
            _liveStates[m.Id] = new ClipMappingLiveState
            {
                EndpointId = Id, MappingId = m.Id, Layer = m.Layer, Clip = m.Clip,
                State = ClipSyncState.NoMapping, IsActiveWindow = false
            };
        }

        // Outside every window nothing is read or commanded after the NoMapping states are
        // published.
        if (active == null) return;

        // 1. Read the clip state (TTL-cached) with round-trip diagnostics.
        var (readResult, cacheAgeMs) = await GetClipStateCachedAsync(active.Layer, active.Clip, ct);
        var state = readResult.State;

        // The clip is taken as advancing while the slot runs, unless it reads as
        // paused; only an advancing clip gets forward delay compensation.
        var clipAdvancing = running && state?.PlayDirection != ClipPlayDirection.Paused;

        // A configured limit of zero or less falls back to 100 ms.
        var effectiveMax = config.MaxTrustedRttMs > 0 ? config.MaxTrustedRttMs : 100.0;
        var decision = ResolumeSyncCalculator.Evaluate(
            config, active, slotMs, state,
            readResult.Reachable, readResult.RoundTripMs, clipAdvancing,
            effectiveMax, cacheAgeMs);

        // Endpoint health tracks Resolume reachability.
        _connectionStatus = new ResolumeConnectionStatus
        {
            EndpointId = Id,
            Reachable = readResult.Reachable,
            Message = readResult.Reachable ? $"Connected to {config.Host}:{config.RestPort}" : $"Resolume unreachable at {config.Host}:{config.RestPort}"
        };
        UpdateHealthFromReachability(readResult.Reachable);

        // ==================== Live state ====================
        var forwardProjectionMs = ResolumeSyncCalculator.ForwardProjectionMs(
            clipAdvancing, readResult.RoundTripMs, cacheAgeMs);

        // Drift is measured against the extrapolated position (last snapshot plus
        // forward projection), i.e. the comp prediction itself.
        var predictedPosition = state != null
            ? state.PositionMs + forwardProjectionMs
            : 0.0;
        var driftMs = state != null
            ? Math.Abs(decision.TargetPositionMs - predictedPosition)
            : 0.0;

        _liveStates[active.Id] = new ClipMappingLiveState
        {
            EndpointId = Id,
            MappingId = active.Id,
            Layer = active.Layer,
            Clip = active.Clip,
            State = decision.State,
            Connected = state?.Connected ?? ClipConnectedState.Unknown,
            TargetPositionMs = decision.TargetPositionMs,
            ResolumePositionMs = state?.PositionMs ?? 0,
            DriftMs = driftMs,
            RoundTripMs = readResult.RoundTripMs,
            IsActiveWindow = true,
            Reachable = readResult.Reachable
        };

        var clipKey = ClipKey(active.Layer, active.Clip);

        // Cache the transport info for the event-driven fast-path.
        if (state != null && state.PlayDirectionParameterId != 0)
            _clipTransportInfo[clipKey] = new ClipTransportInfo(
                active.Layer, active.Clip,
                state.PlayDirectionParameterId, state.PositionParameterId,
                state.IsActiveOnScreen);

        // Clip auto-connect (disconnect override). Clip mode connects the clip,
        // column mode connects the whole column. Armed per window; never re-armed
        // while the mapping stays active, so a manual disconnect isn't undone.
        var autoConnects = active.AutoConnectColumn || active.AutoConnectClip;
        if (autoConnects && state != null)
        {
            // A clip counts as connected when it is connected itself or when some clip of its
            // column is connected.
            var connected = state.Connected is ClipConnectedState.Connected or ClipConnectedState.SomeColumnClipConnector;
            var autoAction = ResolumeSyncCalculator.ResolveAutoConnectAction(
                autoConnects, active.OverrideOperatorDisconnect,
                stopped, connected, _autoConnectArmedWindow.ContainsKey(active.Id));

            // The armed value is the window start; with a key present, ResolveAutoConnectAction is
            // told the window is already armed, so a manual disconnect is not reconnected until
            // the mapping leaves its window and the key is dropped.
            if (autoAction.ShouldArm)
                _autoConnectArmedWindow[active.Id] = active.WindowStartMs;

            if (autoAction.ShouldConnect)
            {
                // Column mode passes the mapping's clip index as the column number.
                if (active.AutoConnectColumn)
                    await _client.ConnectColumnAsync(config.Host, config.RestPort,
                        active.Clip, ct);
                else
                    await _client.ConnectClipAsync(config.Host, config.RestPort,
                        active.Layer, active.Clip, true, ct);
                InvalidateCache(active.Layer, active.Clip);

                // The post-connect read always goes to the client because the cache entry was just
                // removed, so the parking and transport steps below see the connected state.
                var postConnect = await GetClipStateCachedAsync(active.Layer, active.Clip, ct);
                state = postConnect.Result.State;

                // While the slot isn't running, park the freshly connected clip: move
                // it to the target only when that is a real media position (negative
                // targets and targets at/after the clip end are left alone, so the
                // transport doesn't run into the end clamp), then pause it.
                if (!running && state != null && state.PlayDirectionParameterId != 0)
                {
                    // A negative target or one at or past the clip duration is not a media
                    // position; a duration of zero or less counts as unknown, so any non-negative
                    // target passes.
                    var targetInMedia = decision.TargetPositionMs >= 0
                        && (state.DurationMs <= 0 || decision.TargetPositionMs < state.DurationMs);
                    if (state.PositionParameterId != 0 && targetInMedia)
                    {
                        await _client.SetPositionAsync(config.Host, config.RestPort,
                            state.PositionParameterId, decision.TargetPositionMs, ct);
                    }

                    await _client.SetPlayDirectionAsync(config.Host, config.RestPort,
                        state.PlayDirectionParameterId, ClipPlayDirection.Paused, ct);
                    _lastDirectionByClip[clipKey] = ClipPlayDirection.Paused;

                    InvalidateCache(active.Layer, active.Clip);
                }
            }
        }

        // 2. Transport
        var action = ResolumeSyncCalculator.ResolveTransportAction(running, state);
        if (action != TransportAction.None
            && state != null
            && state.PlayDirectionParameterId != 0)
        {
            var desired = action == TransportAction.Resume
                ? ClipPlayDirection.Forward
                : ClipPlayDirection.Paused;

            // Only send on an actual transition (last applied direction is cached).
            if (!(_lastDirectionByClip.TryGetValue(clipKey, out var last) && last == desired))
            {
                // Anchor the frozen position before freezing: the clip is at the
                // operator's paused position, the cached snapshot may lag it by an in/out round trip.
                if (action == TransportAction.Pause
                    && state.PositionParameterId != 0
                    && decision.State is ClipSyncState.FrozenInDisabledRange or ClipSyncState.FrozenOutsideMedia)
                {
                    await _client.SetPositionAsync(config.Host, config.RestPort,
                        state.PositionParameterId, decision.TargetPositionMs, ct);
                }

                await _client.SetPlayDirectionAsync(config.Host, config.RestPort,
                    state.PlayDirectionParameterId, desired, ct);
                _lastDirectionByClip[clipKey] = desired;

                InvalidateCache(active.Layer, active.Clip);
            }
        }

        // 3. Absolute position — only when we know the position parameter.
        if (decision.ShouldSetPosition && state != null && state.PositionParameterId != 0)
        {
            // Compensate for the forward part of the delay — the position read is
            // one-way stale by the measured round trip. A clip that isn't advancing
            // gets no compensation.
            double compensationMs = clipAdvancing ? readResult.RoundTripMs / 2.0 : 0.0;
            var targetToSend = decision.TargetPositionMs + compensationMs;

            await _client.SetPositionAsync(config.Host, config.RestPort,
                state.PositionParameterId, targetToSend, ct);
            InvalidateCache(active.Layer, active.Clip);
        }

    }

    // ==================== Health ====================

    private void UpdateHealthFromReachability(bool reachable)
    {
        var target = reachable ? EndpointHealthState.Healthy : EndpointHealthState.Degraded;
        // Sets health only when the state changes, so the per-tick message is not rewritten every
        // 100 ms.
        if (Health.State == target) return;

        SetHealth(reachable
            ? EndpointHealth.Healthy($"Connected to {Settings.Host}:{Settings.RestPort}")
            : EndpointHealth.Degraded($"Resolume unreachable at {Settings.Host}:{Settings.RestPort}"));
    }

    // ==================== Clip-state read cache ====================

    private async Task<(ResolumeClipReadResult Result, double CacheAgeMs)> GetClipStateCachedAsync(
        int layer, int clip, CancellationToken ct)
    {
        var key = ClipKey(layer, clip);

        // Entries younger than the 1000 ms TTL are reused; the returned age lets the calculator
        // project the clip forward by how stale the snapshot is.
        if (_clipCache.TryGetValue(key, out var cached)
            && DateTime.UtcNow - cached.ReadAt < _clipStateTtl)
        {
            return (cached.Result, (DateTime.UtcNow - cached.ReadAt).TotalMilliseconds);
        }

        var result = await _client.GetClipStateWithStatusAsync(
            Settings.Host, Settings.RestPort, layer, clip, ct);

        _clipCache[key] = new CachedClipState(result, DateTime.UtcNow);
        // A fresh read reports an age of 0.
        return (result, 0);
    }

    /// <summary>
    /// Keys take the form "layer:clip", e.g. layer 2, clip 5 gives "2:5"; all three per-clip caches
    /// use this form.
    /// </summary>
    private static string ClipKey(int layer, int clip) => $"{layer}:{clip}";

    private void InvalidateCache(int layer, int clip)
    {
        _clipCache.TryRemove(ClipKey(layer, clip), out _);
    }

    // ==================== Disposal ====================

    public override async ValueTask DisposeAsync()
    {
        // The loop is stopped before the gate is disposed, since the loop waits on the gate.
        await CloseAsync();
        _processGate.Dispose();
    }

    private readonly record struct CachedClipState(ResolumeClipReadResult Result, DateTime ReadAt);

    /// <summary>
    /// Cached parameter ids for a clip, learned from the last GetClipState read —
    /// lets the slot-driven fast-path command transport without a preceding read.
    /// </summary>
    private readonly record struct ClipTransportInfo(
        int Layer, int Clip, long PlayDirectionParameterId, long PositionParameterId,
        bool IsActiveOnScreen);
}
