using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Resolume;

/// <summary>
/// ClipSyncDecision defaults to NoMapping. Whenever a mapping exists, TargetPositionMs is filled
/// in, even for states that never write a position.
/// </summary>
public record ClipSyncDecision
{
    public ClipMapping? Mapping { get; init; }
    public double TargetPositionMs { get; init; }
    public ClipSyncState State { get; init; } = ClipSyncState.NoMapping;
    public bool ShouldSetPosition { get; init; }
}

public readonly record struct AutoConnectAction(bool ShouldConnect, bool ShouldArm)
{
    public static readonly AutoConnectAction None = new(false, false);
}

/// <summary>
/// Pure decision logic for clip play/pause/sync. No network, no clock — every input
/// is explicit so behaviour is deterministic and unit-testable. <see cref="Evaluate(ResolumeConfiguration, long, ResolumeClipState)"/>
/// is the plain path (no latency gate); the <c>(roundTripMs, clipPlayingForward, …)</c> overload
/// is the track-based path that trusts only readings within a round-trip budget, and projects a
/// forward-playing clip's reading forward by age + RTT/2 to shed the transport's read latency.
/// </summary>
public static class ResolumeSyncCalculator
{
    public const double DefaultMaxTrustedRttMs = 100;

    /// <summary>
    /// Order matters here. A disabled feature or a stopped slot beats the override. The override
    /// re-arms on every call, even when already armed. Otherwise arming happens once. ShouldConnect
    /// is false whenever the slot is already connected.
    /// </summary>
    public static AutoConnectAction ResolveAutoConnectAction(
        bool autoConnectEnabled,
        bool overrideOperatorDisconnect,
        bool slotStopped,
        bool isConnected,
        bool alreadyArmed)
    {
        if (!autoConnectEnabled || slotStopped)
            return AutoConnectAction.None;

        if (overrideOperatorDisconnect)
            return new AutoConnectAction(ShouldConnect: !isConnected, ShouldArm: true);

        // Without the override, nothing more is requested until the caller clears alreadyArmed.
        if (alreadyArmed)
            return AutoConnectAction.None;

        return new AutoConnectAction(ShouldConnect: !isConnected, ShouldArm: true);
    }

    /// <summary>
    /// Transport acts only on a clip that is on screen. A running slot resumes anything not
    /// Forward, including Reverse and Unknown. A stopped slot pauses anything not Paused.
    /// </summary>
    public static TransportAction ResolveTransportAction(bool slotRunning, ResolumeClipState? clipState)
    {
        if (clipState is null || !clipState.IsActiveOnScreen)
            return TransportAction.None;

        if (slotRunning)
        {
            return clipState.PlayDirection != ClipPlayDirection.Forward
                ? TransportAction.Resume
                : TransportAction.None;
        }

        return clipState.PlayDirection != ClipPlayDirection.Paused
            ? TransportAction.Pause
            : TransportAction.None;
    }

    /// <summary>
    /// Returns the mapping whose window contains <paramref name="slotMs"/>. For every overlap at the playhead
    /// (looping segments share a window; crossfaded/transitioned clips overlap as the transition completes),
    /// the most recently started — highest <see cref="ClipMapping.WindowStartMs"/> — wins.
    /// </summary>
    public static ClipMapping? SelectMapping(IEnumerable<ClipMapping> mappings, long slotMs)
    {
        ClipMapping? best = null;
        foreach (var m in mappings)
        {
            // A window with zero or negative length never matches.
            if (m.WindowLengthMs <= 0) continue;
            var start = m.WindowStartMs;
            var end = m.WindowStartMs + m.WindowLengthMs;
            // The window is half-open: start 1000 and length 500 match 1000 through 1499, but not
            // 1500.
            if (slotMs < start || slotMs >= end) continue;
            // The comparison is strict, so on equal starts the first mapping in enumeration order
            // wins.
            if (best is null || m.WindowStartMs > best.WindowStartMs)
                best = m;
        }
        return best;
    }

    /// <summary>
    /// Deterministically converts a timeline slot position into the media position a clip should be at.
    /// Pure offset math — <see cref="ClipMapping.WindowLengthMs"/> is intentionally not used (looping is the clip's own
    /// job). Not clamped — callers decide how to react to
    /// negative positions or positions past the clip's duration.
    /// </summary>
    public static double ComputeMediaPositionMs(
        ClipMapping mapping,
        long slotMs,
        int effectiveOffsetMs)
    {
        // Example: slot 12000, window start 10000, media offset 500 and effective offset -40 give
        // 2460.
        return slotMs - mapping.WindowStartMs + mapping.MediaOffsetMs + effectiveOffsetMs;
    }

    public static int EffectiveOffsetMs(ResolumeConfiguration config, ClipMapping mapping)
    {
        // An override replaces the global offset rather than adding to it. An override of 0 still
        // wins.
        return mapping.OffsetOverrideMs ?? config.GlobalOffsetMs;
    }

    public static int EffectiveToleranceMs(ResolumeConfiguration config, ClipMapping mapping)
    {
        return mapping.DriftToleranceOverrideMs ?? config.GlobalDriftToleranceMs;
    }

    /// <summary>
    /// The plain evaluation path where reachability is inferred from the reading: a null
    /// <paramref name="clipState"/> is treated as an unreachable host.
    /// </summary>
    public static ClipSyncDecision Evaluate(ResolumeConfiguration config, long slotMs, ResolumeClipState? clipState)
    {
        return Evaluate(config, slotMs, clipState, clipState is not null);
    }

    /// <summary>
    /// The plain evaluation path: no latency gate at all — the caller's read is assumed fresh.
    /// Self-healing: never latches a state — call every tick.
    /// </summary>
    /// <param name="reachable">
    /// Whether the Resolume host was reachable on the read that produced <paramref name="clipState"/>.
    /// When false the evaluation reports <see cref="ClipSyncState.Unreachable"/> instead of trusting the
    /// (likely null) clip state. A null clip state with
    /// <paramref name="reachable"/> true means the host answered but the clip is empty/not loaded → NotActive.
    /// </param>
    public static ClipSyncDecision Evaluate(ResolumeConfiguration config, long slotMs, ResolumeClipState? clipState, bool reachable)
    {
        return Evaluate(config, SelectMapping(config.ClipMappings, slotMs), slotMs, clipState, reachable);
    }

    /// <summary>
    /// The plain evaluation path with an explicit, already-selected mapping.
    /// <paramref name="mapping"/> null → <see cref="ClipSyncState.NoMapping"/>.
    /// </summary>
    public static ClipSyncDecision Evaluate(ResolumeConfiguration config, ClipMapping? mapping, long slotMs, ResolumeClipState? clipState, bool reachable)
    {
        if (mapping is null)
        {
            return new ClipSyncDecision { State = ClipSyncState.NoMapping };
        }

        // The target is computed before the reachability checks, so every decision that has a
        // mapping carries it.
        var offset = EffectiveOffsetMs(config, mapping);
        var targetMs = ComputeMediaPositionMs(mapping, slotMs, offset);

        // Unreachable is checked before the clip state, so a null state from a failed read is
        // never reported as NotActive.
        if (!reachable)
            return new ClipSyncDecision { Mapping = mapping, TargetPositionMs = targetMs, State = ClipSyncState.Unreachable, ShouldSetPosition = false };

        if (clipState is null || !clipState.IsActiveOnScreen)
            return new ClipSyncDecision { Mapping = mapping, TargetPositionMs = targetMs, State = ClipSyncState.NotActive, ShouldSetPosition = false };

        // A duration of 0 or less is treated as unknown, and then only the negative-target check
        // applies.
        var duration = clipState.DurationMs;
        // No correction for a clip whose own length won't reach the wanted position (or a negative
        // target) — mark beyond-length only.
        if (targetMs < 0 || (duration > 0 && targetMs >= duration))
        {
            return new ClipSyncDecision { Mapping = mapping, TargetPositionMs = targetMs, State = ClipSyncState.BeyondClipLength, ShouldSetPosition = false };
        }

        var tolerance = EffectiveToleranceMs(config, mapping);
        // Tolerance is inclusive: target 2460, position 2420 and tolerance 40 give InSync.
        var drift = Math.Abs(targetMs - clipState.PositionMs);
        if (drift <= tolerance)
        {
            return new ClipSyncDecision { Mapping = mapping, TargetPositionMs = targetMs, State = ClipSyncState.InSync, ShouldSetPosition = false };
        }

        return new ClipSyncDecision { Mapping = mapping, TargetPositionMs = targetMs, State = ClipSyncState.Correcting, ShouldSetPosition = true };
    }

    /// <summary>
    /// The track-based evaluation path: gates on read latency and interprets the
    /// reading's direction before comparing. Two checks, in order:
    /// • Latency gate — <paramref name="roundTripMs"/> above <paramref name="maxTrustedRttMs"/>
    ///   yields <see cref="ClipSyncState.UncertainLatency"/>: never
    ///   correct, never conclude in/out of sync from that reading.
    /// • Forward projection — a forward-playing clip's reading is shifted by <paramref name="cacheAgeMs"/>
    ///   (+ RTT/2) toward "now"; other clips get no projection.
    /// Only the in-sync verdict shifts by the projection — a Correcting decision keeps targeting
    /// the computed target position.
    /// </summary>
    public static ClipSyncDecision Evaluate(
        ResolumeConfiguration config, long slotMs, ResolumeClipState? clipState,
        bool reachable, double roundTripMs, bool clipPlayingForward,
        double maxTrustedRttMs = DefaultMaxTrustedRttMs, double cacheAgeMs = 0)
        => Evaluate(config, SelectMapping(config.ClipMappings, slotMs), slotMs, clipState,
            reachable, roundTripMs, clipPlayingForward, maxTrustedRttMs, cacheAgeMs);

    /// <summary>
    /// The track-based path with an explicit, already-selected mapping. <paramref name="mapping"/> null → <see cref="ClipSyncState.NoMapping"/>.
    /// </summary>
    public static ClipSyncDecision Evaluate(
        ResolumeConfiguration config, ClipMapping? mapping, long slotMs, ResolumeClipState? clipState,
        bool reachable, double roundTripMs, bool clipPlayingForward,
        double maxTrustedRttMs = DefaultMaxTrustedRttMs, double cacheAgeMs = 0)
    {
        // Only the in-sync/correcting outcomes come from an actual reading; every other outcome is returned as is.
        var baseDecision = Evaluate(config, mapping, slotMs, clipState, reachable);

        // InSync and Correcting are only reached with a mapping and a non-null clip state.
        if (baseDecision.State is not (ClipSyncState.InSync or ClipSyncState.Correcting) || clipState is null)
            return baseDecision;

        // The latency gate lets a round-trip equal to the budget pass; only a strictly larger one
        // yields UncertainLatency.
        var targetMs = baseDecision.TargetPositionMs;
        var tolerance = EffectiveToleranceMs(config, baseDecision.Mapping!);

        // Latency gate — a reading whose round-trip exceeds the trusted budget is not used.
        if (roundTripMs > maxTrustedRttMs)
            return baseDecision with { State = ClipSyncState.UncertainLatency, ShouldSetPosition = false };

        // Forward projection: only a forward-playing clip's reading is shifted toward "now"
        // by its cache age plus half the round-trip.
        var projectedPositionMs = clipState.PositionMs + ForwardProjectionMs(clipPlayingForward, roundTripMs, cacheAgeMs);

        // Example: a forward reading of 2400 with cache age 30 and RTT 60 projects to 2460, which
        // matches a 2460 target.
        if (Math.Abs(targetMs - projectedPositionMs) <= tolerance)
            return baseDecision with { State = ClipSyncState.InSync, ShouldSetPosition = false };

        // The write uses the unprojected target; the projection only affects the in-sync verdict.
        return baseDecision with { State = ClipSyncState.Correcting, ShouldSetPosition = true };
    }

    /// <summary>
    /// How far to shift a fresh reading toward "now" before the in-sync comparison: the cache age (how long the
    /// reading sat between poll completion and slot time) plus half the round-trip (mid-flight correction of
    /// the GET). 0 for clips not playing forward — their readings get no projection.
    /// </summary>
    public static double ForwardProjectionMs(bool clipPlayingForward, double roundTripMs, double cacheAgeMs)
    {
        // The caller's flag decides this, not the reading's PlayDirection.
        if (!clipPlayingForward)
            return 0.0;
        // Example: age 20 and RTT 80 give a shift of 60.
        return cacheAgeMs + roundTripMs / 2.0;
    }
}
