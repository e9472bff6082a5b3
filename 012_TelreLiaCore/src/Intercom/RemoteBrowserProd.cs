using System.Collections.Concurrent;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

// Persistent remote-web-browser slot config + transient occupancy tracking.
// A slot is the production contract for a remote browser guest: which return-feed
// sources and action decks are attached on join, and who's currently in.
// Occupancy is an in-memory, lease-based registry — a stale lease auto-releases.

#region What the operator sets per slot

/** Return-feed source attached by default on join. */
public sealed class RemoteBrowserReturnFeed
{
    public string SourceId { get; set; } = "";
    public string? Label { get; set; }
    /// <summary>
    /// CloneForDuplicate clamps this to 0..4, and NaN or infinity become 1.0.
    /// </summary>
    public double Gain { get; set; } = 1.0;    // linear gain, 0..4
    public bool AdjustableGain { get; set; } = true;
    public int Order { get; set; }
}

/** An action deck shown to the guest. */
public sealed class RemoteBrowserActionDeckRef
{
    public string DeckId { get; set; } = "";
    public string? Label { get; set; }
    public int Order { get; set; }
}

/** A guest→studio media track. */
public sealed class RemoteBrowserInboundTrack
{
    public string Key { get; set; } = "";    // "camera" | "microphone"
    public string Name { get; set; } = "";
    public string Media { get; set; } = "video"; // "video" | "audio"
    public string Source { get; set; } = "camera";
}

/** Styling of a deck button in the guest's join view. */
public sealed record RemoteBrowserDeckJoinStyle(
    string Label,
    string BgColor,
    string TextColor,
    int FontSize,
    string Icon,
    string BackgroundImage,
    string Badge,
    string Subtitle,
    bool Warning);

/** A persisted remote-browser slot. */
public sealed class RemoteBrowserSlot : IHasId
{
    /// <summary>
    /// The id is the first 12 hex digits of a 32-digit GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Name { get; set; } = "Remote Slot";
    public List<RemoteBrowserReturnFeed> DefaultReturnFeeds { get; set; } = new();
    public List<RemoteBrowserReturnFeed> OptionalReturnFeeds { get; set; } = new();
    public List<RemoteBrowserInboundTrack> InboundTracks { get; set; } = new();
    public List<RemoteBrowserActionDeckRef> DefaultActionDecks { get; set; } = new();
    public List<RemoteBrowserActionDeckRef> OptionalActionDecks { get; set; } = new();
    public List<RemoteBrowserEventBinding> EventBindings { get; set; } = new();
    /// <summary>Strip action-deck buttons with no assigned action (blank slots) from the
    /// guest's tablet.</summary>
    public bool SkipBlankDeckButtons { get; set; }
    /// <summary>
    /// Default guest/return-feed video framing: true fills the frame (centre-cropped),
    /// false object-fit: contain (letterboxed). The guest's Fill/Fit fullscreen
    /// toggle overrides this locally for the session; joining resets to the default.
    /// </summary>
    public bool ReturnVideoFillScreen { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
    public bool AllowVideo { get; set; } = true;
    /// <summary>The guest's microphone starts muted on join.</summary>
    public bool StartMicrophoneMuted { get; set; }
    /// <summary>The guest's camera starts disabled on join.</summary>
    public bool StartCameraDisabled { get; set; }
    /// <summary>
    /// A duplicate gets fresh timestamps because CloneForDuplicate leaves these at their
    /// initialisers.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// When true, the studio publishes NDI under the slot's persistent custom name
    /// (<see cref="AutoNdiName"/>) rather than a per-occupancy inviteId.
    /// </summary>
    public bool AutoNdi { get; set; }
    /// <summary>
    /// Optional custom persistent NDI name for this slot's Auto NDI publish. When null, blank,
    /// whitespace or the reserved name (<see cref="RemoteBrowserAutoNdi.ReservedPersistentName"/>),
    /// no persistent publish name is resolved.
    /// </summary>
    public string? AutoNdiName { get; set; }

    /// <summary>
    /// Whether the guest is offered (and may toggle) an outbound screen-share track.
    /// Default false: a guest can never publish screen capture unless the operator opts in per slot.
    /// </summary>
    public bool AllowScreenShare { get; set; }

    /// <summary>
    /// Whether this guest joins as view-only: they still get inbound media and full
    /// return-feed controls, but publish no camera/microphone. Default false (a normal
    /// two-way guest).
    /// </summary>
    public bool ViewOnly { get; set; }

    /// <summary>
    /// The operator's default join link for this slot: the sent-invite id whose one-shot URL
    /// is opened by "Open joining link".
    /// </summary>
    public string? DefaultInviteId { get; set; }

    /// <summary>
    /// The one-shot join URL for <see cref="DefaultInviteId"/>. Stored server-side so every
    /// device reads the same pointer. Null when no default is set.
    /// </summary>
    public string? DefaultInviteUrl { get; set; }

    /// <summary>Default inbound media for a new, compatibility-defaulted slot: guest camera + microphone.</summary>
    public static List<RemoteBrowserInboundTrack> DefaultInboundTracks() =>
        new()
        {
            new RemoteBrowserInboundTrack { Key = "camera", Name = "Camera", Media = "video", Source = "camera" },
            new RemoteBrowserInboundTrack { Key = "microphone", Name = "Microphone", Media = "audio", Source = "microphone" },
        };

    /// <summary>
    /// A *settings* copy of this slot under a fresh Id and the given Name. Carries the current form
    /// (every settings field, including <see cref="EventBindings"/> and
    /// <see cref="ReturnVideoFillScreen"/>) but deliberately NOT the default-invite pointer or
    /// the timestamps, so a duplicate starts fresh.
    /// </summary>
    public RemoteBrowserSlot CloneForDuplicate(string newName) => new()
    {
        Id = Guid.NewGuid().ToString("N")[..12],
        Name = newName,
        AllowAudio = AllowAudio,
        AllowVideo = AllowVideo,
        StartMicrophoneMuted = StartMicrophoneMuted,
        StartCameraDisabled = StartCameraDisabled,
        AllowScreenShare = AllowScreenShare,
        ViewOnly = ViewOnly,
        AutoNdi = AutoNdi,
        AutoNdiName = AutoNdiName,
        DefaultReturnFeeds = DefaultReturnFeeds.Select(f => new RemoteBrowserReturnFeed { SourceId = f.SourceId, Label = f.Label, Order = f.Order, Gain = RemoteBrowserReturnFeedGain.Clamp(f.Gain), AdjustableGain = f.AdjustableGain }).ToList(),
        OptionalReturnFeeds = OptionalReturnFeeds.Select(f => new RemoteBrowserReturnFeed { SourceId = f.SourceId, Label = f.Label, Order = f.Order, Gain = RemoteBrowserReturnFeedGain.Clamp(f.Gain), AdjustableGain = f.AdjustableGain }).ToList(),
        InboundTracks = InboundTracks.Select(t => new RemoteBrowserInboundTrack { Key = t.Key, Name = t.Name, Media = t.Media, Source = t.Source }).ToList(),
        DefaultActionDecks = DefaultActionDecks.Select(d => new RemoteBrowserActionDeckRef { DeckId = d.DeckId, Label = d.Label, Order = d.Order }).ToList(),
        OptionalActionDecks = OptionalActionDecks.Select(d => new RemoteBrowserActionDeckRef { DeckId = d.DeckId, Label = d.Label, Order = d.Order }).ToList(),
        SkipBlankDeckButtons = SkipBlankDeckButtons,
        ReturnVideoFillScreen = ReturnVideoFillScreen,
        EventBindings = EventBindings.Select(b => b.Clone()).ToList(),
        // A fresh duplicate must never inherit a stale default-invite pointer from the
        // origin slot (its links were built around the origin); leave the copy empty —
        // the operator chooses a default for each slot after duplicating.
        DefaultInviteId = null,
        DefaultInviteUrl = null,
    };
}

#endregion

#region Occupancy

/** Who is currently in a slot. Ephemeral (in-memory lease) — cleared on restart, and
 *  auto-released when its heartbeat goes stale. */
public sealed class RemoteBrowserOccupant
{
    public required string SlotId { get; init; }
    public required string OccupantId { get; init; }
    /** The guest name (also the avatar label). Resolved by the caller. */
    public string? DisplayName { get; set; }
    public string? SessionId { get; set; }
    public DateTimeOffset OccupiedAt { get; init; }
    public DateTimeOffset LastHeartbeat { get; set; }
    /// <summary>
    /// TryOccupy overwrites this on every call, including an AlreadyYours re-occupy.
    /// </summary>
    public bool ViewOnly { get; set; }
    /// <summary>Guest self-state for the avatar dot (server is source of truth).</summary>
    public bool CameraMuted { get; set; }
    /// <summary>Guest self-state for the avatar dot (server is source of truth).</summary>
    public bool MicrophoneMuted { get; set; }
    /** Inbound guest media has been accepted and published. */
    public bool InboundVideo { get; set; }
    public bool InboundAudio { get; set; }

    /// <summary>
    /// Informational presence derived from occupancy + the connected flags. Display-only.
    /// Per joined guest: live, occupied, or viewing; the slot is vacant when no occupant.
    /// </summary>
    public static string StatusOf(RemoteBrowserOccupant? occupant)
    {
        if (occupant is null) return "vacant";
        // View-only takes precedence over the inbound flags, so a view-only guest reads "viewing"
        // even if it has media flags set.
        if (occupant.ViewOnly) return "viewing";
        if (occupant.InboundVideo || occupant.InboundAudio) return "live";
        return "occupied";
    }

}

/** Lease-based single-occupancy registry + an "occupancy changed" signal so anything
 *  derived from occupancy refreshes immediately. */
public sealed class RemoteBrowserOccupancyTracker
{
    /** A lease with no heartbeat for this long is treated as released. */
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(20);

    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, RemoteBrowserOccupant> _occupants = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _kickedOccupants = new(StringComparer.Ordinal);

    public RemoteBrowserOccupancyTracker(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /** Fires (slotId, occupant-or-null) after any transition. The occupant is the live
     *  object; callers must not block in the handler — marshal to their own thread. */
    public event Action<string, RemoteBrowserOccupant?>? OccupancyChanged;

    /** The current occupant of a slot, or null when vacant. An occupant whose heartbeat
     *  has gone stale is dropped here and reported as vacant. */
    public bool TryGet(string slotId, out RemoteBrowserOccupant? occupant)
    {
        if (!_occupants.TryGetValue(slotId, out occupant)) return false;
        if (IsStale(occupant))
        {
            // The vacancy notification fires only if this call removed the entry, so a concurrent
            // pruner does not double-notify.
            if (_occupants.TryRemove(new KeyValuePair<string, RemoteBrowserOccupant>(slotId, occupant!))) Notify(slotId, null);
            occupant = null;
            return false;
        }
        return true;
    }

    /** Occupy a slot. Atomic: exactly one concurrent caller can win a vacancy. Re-occupy
     *  by the same occupant id refreshes the lease and reports AlreadyYours. */
    public RemoteBrowserOccupyResult TryOccupy(string slotId, string occupantId, string displayName, bool viewOnly)
        => TryOccupy(slotId, occupantId, displayName, viewOnly, cameraMuted: false, microphoneMuted: false);

    /** Occupy with the guest's initial self-state (avatar camera/mic "dot" mutes). */
    public RemoteBrowserOccupyResult TryOccupy(string slotId, string occupantId, string displayName, bool viewOnly, bool cameraMuted, bool microphoneMuted)
    {
        // The kick block is checked before any lease logic, so a kicked id is refused even when
        // the slot is vacant. Nothing in this tracker removes a kicked entry, so the block lasts
        // for the tracker's lifetime.
        if (IsKicked(slotId, occupantId)) return RemoteBrowserOccupyResult.Kicked;
        var now = _clock.GetUtcNow();
        while (true)
        {
            // This re-reads on every pass. A stale lease counts as vacant here, but it is replaced
            // rather than removed first, so a new holder swaps in atomically.
            _occupants.TryGetValue(slotId, out var current);
            if (current is not null && !IsStale(current))
            {
                if (string.Equals(current.OccupantId, occupantId, StringComparison.Ordinal))
                {
                    // Re-occupying refreshes the lease and overwrites ViewOnly but keeps the mute
                    // flags. It raises no OccupancyChanged because no transition happened.
                    current.LastHeartbeat = now;
                    // A blank name on re-occupy keeps the earlier display name instead of wiping
                    // it.
                    if (!string.IsNullOrWhiteSpace(displayName)) current.DisplayName = displayName;
                    current.ViewOnly = viewOnly;
                    return RemoteBrowserOccupyResult.AlreadyYours;
                }
                return RemoteBrowserOccupyResult.Busy;
            }

            var occupant = new RemoteBrowserOccupant
            {
                SlotId = slotId,
                OccupantId = occupantId,
                DisplayName = displayName,
                OccupiedAt = now,
                LastHeartbeat = now,
                ViewOnly = viewOnly,
                CameraMuted = cameraMuted,
                MicrophoneMuted = microphoneMuted,
            };

            if (current is null)
            {
                // TryAdd fails when another caller filled the vacancy between the read and the
                // add. Looping re-reads the slot, so this caller then sees Busy or AlreadyYours.
                if (!_occupants.TryAdd(slotId, occupant)) continue; // raced a vacancy — re-read
                Notify(slotId, occupant);
                return RemoteBrowserOccupyResult.Occupied;
            }

            // The stale lease is replaced only if the stored reference is still the one read. If
            // it was refreshed, replaced or removed meanwhile, the next pass sees the new state; a
            // removal leads to the TryAdd path.
            if (_occupants.TryUpdate(slotId, occupant, current))
            {
                Notify(slotId, occupant);
                return RemoteBrowserOccupyResult.Occupied;
            }
            // The stale lease changed under us — re-read.
        }
    }

    /** Refresh a lease's heartbeat. Only the current occupant may refresh.
     *  <paramref name="cameraMuted"/>/<paramref name="microphoneMuted"/> (when supplied) refresh the
     *  guest's avatar mute state. */
    public bool Heartbeat(string slotId, string occupantId, bool? cameraMuted = null, bool? microphoneMuted = null)
    {
        // The kick check comes first, so a kicked guest's heartbeat loop keeps getting false and
        // cannot quietly reclaim the slot.
        if (IsKicked(slotId, occupantId)) return false;
        // This goes through TryGet, so a lease that has already gone stale is pruned here and the
        // heartbeat fails. The guest must occupy again rather than revive it.
        if (!TryGet(slotId, out var occupant)) return false;
        if (!string.Equals(occupant!.OccupantId, occupantId, StringComparison.Ordinal)) return false;
        occupant.LastHeartbeat = _clock.GetUtcNow();
        if (cameraMuted.HasValue) occupant.CameraMuted = cameraMuted.Value;
        if (microphoneMuted.HasValue) occupant.MicrophoneMuted = microphoneMuted.Value;
        return true;
    }

    /** Release a slot (graceful leave). Only the current occupant may release. */
    public bool Release(string slotId, string occupantId)
    {
        // This reads the raw dictionary rather than calling TryGet, so the owner can still release
        // a lease that has gone stale but has not been pruned yet.
        if (!_occupants.TryGetValue(slotId, out var occupant)) return false;
        if (!string.Equals(occupant!.OccupantId, occupantId, StringComparison.Ordinal)) return false;
        if (!_occupants.TryRemove(slotId, out _)) return false;
        Notify(slotId, null);
        return true;
    }

    /** Operator force-release (Kick). Unconditional; returns the occupant that was removed. */
    public RemoteBrowserOccupant? ForceRelease(string slotId)
    {
        // The removal is unconditional, including for a stale lease. The removed id is then
        // blocked from this slot.
        if (!_occupants.TryRemove(slotId, out var removed)) return null;
        RememberKicked(slotId, removed.OccupantId);
        Notify(slotId, null);
        return removed;
    }

    /** All current (non-stale) occupants keyed by slot id. Prunes lazily. Captured as a
     *  plain dictionary so callers can't observe concurrent mutation. */
    public IReadOnlyDictionary<string, RemoteBrowserOccupant> Snapshot()
    {
        foreach (var kv in _occupants)
        {
            // Only the caller whose TryRemove wins raises the vacancy event. This keeps concurrent
            // pruning from TryGet or Snapshot from notifying twice for the same lease.
            if (IsStale(kv.Value) && _occupants.TryRemove(kv)) Notify(kv.Key, null);
        }
        // The dictionary is a new copy, but its values are the live occupant objects, so later
        // heartbeats still change what a caller holds.
        return _occupants.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, inside TryOccupy, Release and the other
    /// methods. A slow handler stalls the call that triggered it.
    /// </summary>
    private void Notify(string slotId, RemoteBrowserOccupant? occupant) => OccupancyChanged?.Invoke(slotId, occupant);

    private bool IsKicked(string slotId, string occupantId)
        => _kickedOccupants.TryGetValue(slotId, out var kicked) && kicked.ContainsKey(occupantId);

    private void RememberKicked(string slotId, string occupantId)
    {
        // Force release marks the current occupant blocked so its heartbeat loop cannot
        // immediately reclaim the slot. A rejoin under a new occupantId may join again.
        var kicked = _kickedOccupants.GetOrAdd(slotId, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal));
        // The byte value is unused; the inner dictionary acts as a concurrent set of blocked
        // occupant ids per slot.
        kicked[occupantId] = 0;
    }

    /// <summary>
    /// The comparison is strict, so a lease exactly 20 s old is still live. The staleness is
    /// evaluated against the injected clock, which lets tests advance time.
    /// </summary>
    private bool IsStale(RemoteBrowserOccupant occupant) => _clock.GetUtcNow() - occupant.LastHeartbeat > StaleAfter;
}
#endregion

#region Auto NDI (persistent fixed name)

/// <summary>
/// Pure, dependency-free helpers for the Auto NDI publish-name decision: which
/// slots publish under their persistent name and what that publish name is,
/// plus the per-slot egress key, which is deterministic across restarts.
/// </summary>
public static class RemoteBrowserAutoNdi
{
    /// <summary>
    /// Reserved persistent NDI name. A slot whose custom
    /// <see cref="RemoteBrowserSlot.AutoNdiName"/> matches it resolves no publish name.
    /// </summary>
    public const string ReservedPersistentName = "WELVOVIAAutoShowSlot1";

    /// <summary>
    /// True when <paramref name="name"/> matches the reserved name
    /// case-insensitively (after trimming whitespace).
    /// </summary>
    public static bool IsReserved(string? name)
        => string.Equals(name?.Trim(), ReservedPersistentName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the NDI name to publish under for a remote-browser slot, or null when the
    /// slot has auto-NDI disabled or its custom name is null, blank or reserved.
    /// </summary>
    public static string? PublishName(bool autoNdi, string? autoNdiName)
    {
        if (autoNdi is false) return null;
        var name = autoNdiName?.Trim();
        // The name is trimmed before the check and the trimmed form is published. For example, "
        // Cam " publishes as "Cam", while "  " or any casing of the reserved name gives null.
        return string.IsNullOrWhiteSpace(name) || IsReserved(name)
            ? null
            : name;
    }

    /// <summary>Slot-shaped overload of <see cref="PublishName(bool, string?)"/>.</summary>
    public static string? PublishName(RemoteBrowserSlot slot)
        => PublishName(slot.AutoNdi, slot.AutoNdiName);

    /// <summary>
    /// The deterministic registry egress key for an Auto NDI slot:
    /// <c>rbsauto-{slotId}</c> (or <c>rbsauto-slot</c> for a blank id). Stable per slot,
    /// not per occupancy, so it is constant across app restarts.
    /// </summary>
    public static string EgressKey(string slotId)
    {
        // Surrounding whitespace is trimmed. For example, " a1b2 " gives "rbsauto-a1b2" and a
        // blank id gives "rbsauto-slot".
        var id = string.IsNullOrWhiteSpace(slotId) ? "slot" : slotId.Trim();
        return "rbsauto-" + id;
    }
}
#endregion

#region Feed-name resolution (pure, dependency-free)

/// <summary>
/// Return-feed display naming: a stored label wins only when it is a real
/// operator choice; otherwise the live source name, then the source id.
/// </summary>
public static class RemoteBrowserFeedNamer
{
    /// <summary>The stored label when it is a real operator decision; null
    /// when it is blank or merely the id echoed (never a real choice, so it
    /// must not shadow the live derived name).</summary>
    public static string? CustomLabel(string sourceId, string? storedLabel)
    {
        if (string.IsNullOrWhiteSpace(storedLabel)) return null;
        var trimmed = storedLabel.Trim();
        // The echo check ignores case, but sourceId itself is not trimmed. A label "CAM1" for id
        // "cam1" is treated as no custom label.
        return string.Equals(trimmed, sourceId, StringComparison.OrdinalIgnoreCase)
            ? null
            : trimmed;
    }

    /// <summary>Render-time resolution of a return feed's display name:
    /// custom → the live source name → the id itself.</summary>
    public static string Resolve(string sourceId, string? storedLabel, string? liveName)
    {
        var custom = CustomLabel(sourceId, storedLabel);
        if (custom is not null) return custom;
        return string.IsNullOrWhiteSpace(liveName) ? sourceId : liveName.Trim();
    }

    /// <summary>Convenience over a source list: look up the live name by id.</summary>
    public static string Resolve(string sourceId, string? storedLabel, System.Collections.Generic.IEnumerable<(string Id, string Name)> sources)
    {
        string? live = null;
        foreach (var (id, name) in sources)
        {
            // The match is ordinal and case-sensitive, and the first match wins. An unknown id
            // leaves live null, so the name falls back to the id.
            if (System.StringComparer.Ordinal.Equals(id, sourceId)) { live = name; break; }
        }
        return Resolve(sourceId, storedLabel, live);
    }

    /// <summary>The add-return-feed menu row: the live name represented as
    /// "Name (id)"; when the name is missing or already the id, the id
    /// names itself so no duplicate suffix appears.</summary>
    public static string PickerLabel(string sourceId, string? name)
    {
        var trimmed = string.IsNullOrWhiteSpace(name) ? "" : name.Trim();
        // Unlike CustomLabel, the comparison here is case-sensitive. For example, ("cam1", "Camera
        // 1") gives "Camera 1 (cam1)", and ("cam1", "cam1") gives "cam1".
        return trimmed.Length == 0 || System.StringComparer.Ordinal.Equals(trimmed, sourceId)
            ? sourceId
            : $"{trimmed} ({sourceId})";
    }
}
#endregion

#region Per-slot return-feed outgoing gain (pure, dependency-free)

/// <summary>
/// The outgoing linear gain on a single-slot (remote-browser) return feed,
/// with the fader curve that maps slider position to gain and back.
/// Unity (1.0) is the passthrough value.
/// </summary>
public static class RemoteBrowserReturnFeedGain
{
    /// <summary>Linear passthrough default (also what pre-gain slots load as).</summary>
    public const double Unity = 1.0;
    /// <summary>Mutes an adjustable return branch.</summary>
    public const double Minimum = 0.0;
    /// <summary>Hard ceiling: +12 dB.</summary>
    public const double Maximum = 4.0;

    /// <summary>Fader curve: the first 1% of travel ramps linearly in gain from
    /// silence to -80 dB, then a linear dB ramp from -80 to 0 dB reaches unity
    /// at 75%, and the last 25% climbs to +12 dB for boost.</summary>
    public const double FaderUnityPosition = 0.75;
    public const double FaderMinus80Position = 0.01;
    public const double FaderMinDb = -80.0;

    /// <summary>Clamp and validate an incoming linear gain (null/NaN → Unity).</summary>
    public static double Clamp(double? value)
    {
        // Positive infinity also maps to Unity, not Maximum. Finite values are clamped to 0..4, so
        // 5.0 becomes 4.0 and -1 becomes 0.
        if (value is not { } v || double.IsNaN(v) || double.IsInfinity(v)) return Unity;
        return Math.Clamp(v, Minimum, Maximum);
    }

    /// <summary>Only an explicit false marks a row as not adjustable.</summary>
    public static bool IsAdjustable(bool? value) => value != false;

    /// <summary>dB readout for a linear gain (1 dp, -Infinity at 0).</summary>
    public static double DbFromUnity(double value)
        => value <= 0 ? double.NegativeInfinity : Math.Round(20 * Math.Log10(value), 1);

    /// <summary>Fader position → linear gain.</summary>
    public static double PositionToGain(double position)
    {
        // Out-of-range positions are pinned to the ends: any position at or below 0 is silence and
        // any position at or above 1 is the maximum gain of 4.0.
        var p = Math.Clamp(position, 0.0, 1.0);
        if (p <= 0) return 0.0;
        if (p < FaderUnityPosition)
        {
            // 10^(-80/20) = 0.0001, the gain at -80 dB. Below 1% of travel the gain ramps linearly
            // from silence up to this value, so the fader's bottom end reaches true zero instead
            // of stalling at -80 dB.
            double gMinus80 = Math.Pow(10, FaderMinDb / 20);
            if (p <= FaderMinus80Position) return p / FaderMinus80Position * gMinus80;
            // Between 1% and 75% of travel, dB rises linearly. For example, p = 0.38 gives frac =
            // 0.37 / 0.74 = 0.5, so -40 dB and a gain of 0.01.
            double frac = (p - FaderMinus80Position) / (FaderUnityPosition - FaderMinus80Position);
            double db = FaderMinDb + frac * (0.0 - FaderMinDb);
            return Math.Pow(10, db / 20);
        }
        // The last quarter of travel spans 0 to +12.04 dB (20·log10(4)). For example, p = 0.875
        // gives f = 0.5, about +6.02 dB and a gain of 2.0; p = 1 gives exactly 4.0.
        double f = (p - FaderUnityPosition) / (1.0 - FaderUnityPosition);
        double dbRange = 20.0 * Math.Log10(Maximum);
        return Math.Pow(10, f * dbRange / 20.0);
    }

    /// <summary>Linear gain → fader position, the inverse of <see cref="PositionToGain"/>:
    /// populating the slider thumb from a saved gain.</summary>
    public static double GainToPosition(double gain)
    {
        // Clamp turns NaN or infinity into Unity, so a corrupt saved gain puts the thumb at 0.75
        // rather than at an extreme.
        double clamped = Clamp(gain);
        if (clamped <= 0) return 0.0;
        double maxGain = Maximum;
        if (clamped >= maxGain) return 1.0;
        double db = 20.0 * Math.Log10(clamped);
        // Exactly unity (0 dB) falls through to the boost branch with fBoost = 0, which lands on
        // 0.75 and matches PositionToGain.
        if (db < 0)
        {
            double gMinus80 = Math.Pow(10, FaderMinDb / 20);
            // This mirrors the linear bottom ramp. For example, a gain of 0.00001 (-100 dB) maps
            // to 0.00001 / 0.0001 × 0.01 = 0.001.
            if (db <= FaderMinDb) return clamped / gMinus80 * FaderMinus80Position;
            double frac = (db - FaderMinDb) / (0.0 - FaderMinDb);
            // This inverts the dB ramp. For example, a gain of 0.01 (-40 dB) gives frac = 0.5 and
            // a position of 0.01 + 0.5 × 0.74 = 0.38.
            return FaderMinus80Position + frac * (FaderUnityPosition - FaderMinus80Position);
        }
        double dbMax = 20.0 * Math.Log10(maxGain);
        // Min guards against rounding just above Maximum pushing the position past 1.0. For
        // example, a gain of 2.0 gives 6.02 / 12.04 = 0.5, so the position is 0.875.
        double fBoost = Math.Min(1.0, db / dbMax);
        return FaderUnityPosition + fBoost * (1.0 - FaderUnityPosition);
    }
}
#endregion
