/*
 * Keeps one shared set of WebRTC link tallies and last-seen gauges. The Note methods bump counters
 * with Interlocked increments or overwrite gauges with volatile writes, and the read properties,
 * Snapshot and HudRows read them back with volatile reads. Reset zeroes every counter and puts the
 * layer back to the dash placeholder. Each field is read on its own, so a Snapshot taken while
 * other threads note events may mix values from before and after those events.
 */
namespace TelreLia.Core.Intercom;
using System.Linq;

/// <summary>
/// Process-wide WebRTC link counters and last-known gauges for continuity
/// validation. Lifecycle and root-visible video layer switches only; no per-frame
/// detail. Thread-safe under concurrent peer sessions.
/// </summary>
public sealed class RtcLinkCounters
{
    /// <summary>
    /// The class has no private constructor, so other instances can still be created alongside this
    /// shared one.
    /// </summary>
    public static RtcLinkCounters Current { get; } = new();

    private int _reconnects;
    private int _layerSwitches;
    private int _iceFlaps;
    private int _subscribes;
    private int _unsubscribes;
    private int _sourceForwards;
    private int _sourceRepublishes;
    private int _lastJoinMs;
    /// <summary>
    /// Starts as the same dash placeholder that NoteLayer and Reset use for a blank layer, so the
    /// first real layer noted counts as a switch.
    /// </summary>
    private string _lastLayer = "—";

    public int Reconnects => Volatile.Read(ref _reconnects);

    public int LayerSwitches => Volatile.Read(ref _layerSwitches);

    public int IceFlaps => Volatile.Read(ref _iceFlaps);

    public int Subscribes => Volatile.Read(ref _subscribes);

    public int Unsubscribes => Volatile.Read(ref _unsubscribes);

    public int SourceForwards => Volatile.Read(ref _sourceForwards);

    public int SourceRepublishes => Volatile.Read(ref _sourceRepublishes);

    public int LastJoinMs => Volatile.Read(ref _lastJoinMs);

    public string LastLayer => Volatile.Read(ref _lastLayer);

    /// <summary>
    /// Each increment method returns the count after its own increment, e.g. the third call after
    /// Reset returns 3.
    /// </summary>
    public int NoteReconnect() => Interlocked.Increment(ref _reconnects);

    public int NoteIceFlap() => Interlocked.Increment(ref _iceFlaps);

    public int NoteSubscribe() => Interlocked.Increment(ref _subscribes);

    public int NoteUnsubscribe() => Interlocked.Increment(ref _unsubscribes);

    public int NoteSourceForward() => Interlocked.Increment(ref _sourceForwards);

    public int NoteSourceRepublish() => Interlocked.Increment(ref _sourceRepublishes);

    public int NoteJoinMs(int milliseconds)
    {
        // Negative durations are stored as 0, and the returned value is a fresh read, so a
        // concurrent call may already have replaced it.
        Volatile.Write(ref _lastJoinMs, Math.Max(0, milliseconds));
        return LastJoinMs;
    }

    /// <summary>Record a root-visible layer; counts a switch only when it changes.</summary>
    public bool NoteLayer(string layer)
    {
        var next = string.IsNullOrWhiteSpace(layer) ? "—" : layer.Trim();
        // Exchange stores the new layer and hands back the old one in one atomic step, so two
        // threads noting different layers each see their own prior value.
        var prior = Interlocked.Exchange(ref _lastLayer, next);
        // The comparison ignores case, so noting "High" after "high" stores the new casing but
        // counts no switch.
        if (string.Equals(prior, next, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        Interlocked.Increment(ref _layerSwitches);
        return true;
    }

    public void Reset()
    {
        // Each field is cleared by its own write, so events noted during Reset may survive in some
        // counters and not in others.
        Volatile.Write(ref _reconnects, 0);
        Volatile.Write(ref _layerSwitches, 0);
        Volatile.Write(ref _iceFlaps, 0);
        Volatile.Write(ref _subscribes, 0);
        Volatile.Write(ref _unsubscribes, 0);
        Volatile.Write(ref _sourceForwards, 0);
        Volatile.Write(ref _sourceRepublishes, 0);
        Volatile.Write(ref _lastJoinMs, 0);
        Volatile.Write(ref _lastLayer, "—");
    }

    /// <summary>
    /// Returns an anonymous object, so its values are reached only by serialization or reflection.
    /// HudRows, unlike this, leaves out the source, join and layer fields.
    /// </summary>
    public object Snapshot() => new
    {
        Reconnects,
        LayerSwitches,
        IceFlaps,
        Subscribes,
        Unsubscribes,
        SourceForwards,
        SourceRepublishes,
        LastJoinMs,
        LastLayer,
    };

    /// <summary>
    /// Plain HUD rows; presentation assigns colors and effects.
    /// </summary>
    public IReadOnlyList<string> HudRows() =>
    [
        $"Reconnects = {Reconnects}",
        $"Picture layer switches = {LayerSwitches}",
        $"ICE flaps = {IceFlaps}",
        $"Subscribes = {Subscribes}",
        $"Unsubscribes = {Unsubscribes}",
    ];
}
