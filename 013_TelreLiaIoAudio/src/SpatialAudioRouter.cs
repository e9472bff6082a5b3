using System.Collections.Concurrent;
using TelreLia.Io.Audio.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio;

/// <summary>
/// Coordinates spatial audio output for AudioPlayers that are targeting a Spatial Output.
/// Manages the lifecycle of players playing through spatial layouts and provides spatial gain
/// information that AudioPlayer uses in its playback loop.
/// </summary>
public class SpatialAudioRouter
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SpatialAudioRouter> _logger;
    private readonly ConcurrentDictionary<Guid, SpatialPlayerState> _players = new();

    public SpatialAudioRouter(
        IServiceScopeFactory scopeFactory,
        ILogger<SpatialAudioRouter> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Register an AudioPlayer to use spatial gain instead of direct output routing.
    /// The player's audio data will be mixed with per-speaker gains based on the layout.
    /// </summary>
    public async Task RegisterSpatialPlayerAsync(Guid playerId, Guid spatialOutputId)
    {
        // Use a short-lived scope for DB access — don't hold it for the player's lifetime
        using var scope = _scopeFactory.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<ISpatialService>();

        var output = await svc.GetOutputByIdAsync(spatialOutputId);
        // A missing output or layout returns without touching _players, so any earlier
        // registration for this player stays in force.
        if (output == null) return;

        var layout = await svc.GetLayoutByIdAsync(output.LayoutId);
        if (layout == null) return;

        // Disabled speakers are removed before levels are computed, so they get no gain entry and
        // no buffer.
        var speakers = FilterSpeakersForOutput(layout.Speakers, output);
        var levels = SpatialMixer.CalculateLevels(output, speakers, layout.Settings);
        // ToDictionary throws if the layout contains the same speaker id twice.
        var speakerInfo = speakers.ToDictionary(
            s => s.Id, s => new SpatialSpeakerInfo(s.DeviceId, s.Channels));

        var state = new SpatialPlayerState
        {
            OutputId = spatialOutputId,
            LayoutId = layout.Id,
            Levels = levels,
            SpeakerInfo = speakerInfo
        };

        // Overwrites any previous registration for the same player.
        _players[playerId] = state;

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            foreach (var (speakerId, info) in speakerInfo)
            {
                // A speaker with no level entry is logged with gain 0.
                levels.TryGetValue(speakerId, out var gain);
                _logger.LogDebug("  Spatial speaker {SpeakerId}: deviceId={DeviceId} gain={Gain:F4}",
                    speakerId, info.DeviceId, gain);
            }
        }

        var networkCount = speakerInfo.Values.Count(i =>
            AudioSinkIds.IsNetworkSinkId(i.DeviceId));
        _logger.LogDebug("Registered spatial player {PlayerId} -> output {OutputId} ({SpeakerCount} speaker(s), {NetworkCount} network)",
            playerId, spatialOutputId, levels.Count, networkCount);

        // Scope disposed here — DB connection returned to pool immediately
    }

    /// <summary>
    /// Unregister a player from spatial output. After this call the player will use
    /// standard device-based routing via AudioPlayerStream.
    /// </summary>
    public void UnregisterSpatialPlayer(Guid playerId)
    {
        _players.TryRemove(playerId, out _);
    }

    /// <summary>
    /// Check if a player is using spatial audio routing.
    /// </summary>
    public bool IsSpatialPlayer(Guid playerId) => _players.ContainsKey(playerId);

    /// <summary>
    /// Get the spatial state for a player (thread-safe snapshot reference).
    /// </summary>
    public SpatialPlayerState? GetPlayerState(Guid playerId)
    {
        return _players.TryGetValue(playerId, out var state) ? state : null;
    }

    /// <summary>
    /// Recalculate gains for all players targeting this output (level slider changed only).
    /// </summary>
    public async Task OnSpatialOutputMovedAsync(Guid outputId)
    {
        // Affected players are captured before the awaits. A player registered during the reload
        // keeps the levels it computed itself.
        var affectedPlayers = _players.Where(kv => kv.Value.OutputId == outputId).Select(kv => kv.Key).ToList();
        if (affectedPlayers.Count == 0) return;

        using var scope = _scopeFactory.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<ISpatialService>();

        var output = await svc.GetOutputByIdAsync(outputId);
        if (output == null) return;

        var layout = await svc.GetLayoutByIdAsync(output.LayoutId);
        if (layout == null) return;

        var speakers = FilterSpeakersForOutput(layout.Speakers, output);
        var levels = SpatialMixer.CalculateLevels(output, speakers, layout.Settings);
        var speakerInfo = speakers.ToDictionary(
            s => s.Id, s => new SpatialSpeakerInfo(s.DeviceId, s.Channels));

        // All affected players share the same new dictionaries, so nothing may mutate them after
        // assignment.
        foreach (var playerId in affectedPlayers)
        {
            // Players unregistered during the reload are skipped.
            if (_players.TryGetValue(playerId, out var state))
            {
                // Each field swap is atomic on its own, but the two are separate writes.
                state.Levels = levels;
                state.SpeakerInfo = speakerInfo;
            }
        }

        _logger.LogDebug("Updated spatial levels for output {OutputId} ({PlayerCount} players)", outputId, affectedPlayers.Count);
    }

    private static IEnumerable<SpatialSpeaker> FilterSpeakersForOutput(
        IEnumerable<SpatialSpeaker> speakers,
        SpatialOutput output)
    {
        var disabled = output.DisabledSpeakerIds;
        // With nothing disabled the sequence is returned as is. Otherwise the lazy filter runs
        // once for CalculateLevels and again for ToDictionary.
        if (disabled.Count == 0) return speakers;
        var disabledSet = disabled.ToHashSet();
        return speakers.Where(s => !disabledSet.Contains(s.Id));
    }

    /// <summary>
    /// Multiply a mono frame by per-speaker gains and add to per-output accumulation arrays.
    /// Called on the spatial player's WASAPI callback thread.
    /// </summary>
    public static void ApplySpatialGains(
        float[] monoInput,
        int sampleCount,
        Dictionary<Guid, double> levels,
        Dictionary<Guid, float[]> outputBuffers)
    {
        // The router replaces Levels dictionaries wholesale and never edits them, so iterating one
        // here is unaffected by a concurrent move.
        foreach (var (speakerId, gain) in levels)
        {
            // 0.0001 is -80 dB. Such speakers get no buffer and receive nothing this frame.
            if (gain < 0.0001) continue; // Skip muted speakers

            var fGain = (float)gain;
            // Buffers are created on first use. An existing buffer is added into, not cleared, so
            // several players can sum into it; it must hold at least sampleCount samples.
            if (!outputBuffers.TryGetValue(speakerId, out var buffer))
            {
                buffer = new float[sampleCount];
                outputBuffers[speakerId] = buffer;
            }

            for (int i = 0; i < sampleCount; i++)
            {
                // For example, sample 0.5 at gain 0.25 adds 0.125. No clipping happens here, so
                // summed values can exceed 1.0.
                buffer[i] += monoInput[i] * fGain;
            }
        }
    }
}

/// <summary>
/// Real-time state for a single player routed through a spatial output.
/// </summary>
public class SpatialPlayerState
{
    /// <summary>The spatial output this player is routed to.</summary>
    public Guid OutputId { get; set; }

    /// <summary>The layout associated with the output.</summary>
    public Guid LayoutId { get; set; }

    /// <summary>Per-speaker gain multipliers, keyed by speaker ID. Volatile — replaced atomically on position change.</summary>
    public volatile Dictionary<Guid, double> Levels = new();

    /// <summary>Speaker ID → physical channel/device mapping. Replaced alongside Levels on position change.</summary>
    public volatile Dictionary<Guid, SpatialSpeakerInfo> SpeakerInfo = new();
}

/// <summary>
/// Physical device and channel assignment for a spatial speaker.
/// </summary>
public record SpatialSpeakerInfo(string DeviceId, int[] Channels);
