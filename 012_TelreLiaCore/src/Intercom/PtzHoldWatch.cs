using System;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Pan/tilt hold tracker for ONE control source.
///
/// <para>Repeated axis events collapse into ONE held motion, it is re-asserted on
/// <see cref="RepeatInterval"/>, and a dead man's switch releases it. Transport-independent —
/// callers hand in a clock and receive <see cref="PtzCommand"/>s to ship.</para>
/// </summary>
public sealed class PtzHoldWatch
{
    /// <summary>How often a held motion is re-asserted while the stick stays deflected.</summary>
    public static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// If no axis event arrives for this long the hold is assumed lost and the motion is
    /// released — a dropped stop must never leave a camera driving. Sits ABOVE
    /// <see cref="RepeatInterval"/> so a steady hold is not cut short.
    /// </summary>
    public static readonly TimeSpan HoldTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>How often the holder polls for a lost hold.</summary>
    public static readonly TimeSpan WatchPeriod = TimeSpan.FromMilliseconds(50);

    private readonly TimeSpan _timeout;
    private DateTimeOffset? _lastMotionUtc;
    private PtzCommand? _held;
    private readonly object _gate = new();

    /// <summary>
    /// A null timeout uses HoldTimeout. Per the HoldTimeout note, a timeout at or below
    /// RepeatInterval would cut a steady hold short.
    /// </summary>
    public PtzHoldWatch(TimeSpan? timeout = null)
    {
        _timeout = timeout ?? HoldTimeout;
    }

    /// <summary>True while a motion is held.</summary>
    public bool IsHolding
    {
        get
        {
            lock (_gate)
            {
                return _held is not null;
            }
        }
    }

    /// <summary>The command currently held, or null when idle.</summary>
    public PtzCommand? Held
    {
        get
        {
            lock (_gate)
            {
                return _held;
            }
        }
    }

    /// <summary>
    /// Fold one axis event into the hold.
    /// <para>A stop event clears the hold and returns a stop command to ship.
    /// A motion event stores and returns the held command and refreshes the hold time.</para>
    /// </summary>
    public PtzCommand Accept(PtzCommand cmd, DateTimeOffset now)
    {
        lock (_gate)
        {
            // The stop check runs first, so a command with Stop set and axes present clears the
            // hold instead of being stored.
            if (PtzMotion.IsStop(cmd))
            {
                // A stop is returned even when nothing was held, so every stop event is still
                // shipped.
                Clear();
                return new PtzCommand(Stop: true);
            }

            // Each motion event replaces the held command whole. An axis missing from this event
            // becomes null and does not keep its earlier value.
            _held = new PtzCommand(cmd.PanBy, cmd.TiltBy, cmd.ZoomBy, cmd.ZoomTo, Stop: false);
            // The timeout counts from the latest motion event, so repeated events keep extending
            // the hold.
            _lastMotionUtc = now;
            return _held;
        }
    }

    /// <summary>
    /// If the hold was not refreshed within the timeout, release it.
    /// Returns true when the stop command in <paramref name="stop"/> must be shipped.
    /// </summary>
    public bool TryTimeout(DateTimeOffset now, out PtzCommand stop)
    {
        lock (_gate)
        {
            // An out parameter must be assigned on every path; callers ignore it when the method
            // returns false.
            stop = new PtzCommand(Stop: true);
            if (_held is null || _lastMotionUtc is null) return false;
            // With the 250 ms default and motion at t=0, a check at 249 ms keeps the hold and one
            // at 250 ms releases it. Polled every WatchPeriod, the release lands between 250 and
            // 300 ms.
            if (now - _lastMotionUtc.Value < _timeout) return false;
            Clear();
            return true;
        }
    }

    /// <summary>Forget any hold without emitting a stop.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            Clear();
        }
    }

    private void Clear()
    {
        // Both fields are cleared together; TryTimeout acts only when both are set.
        _held = null;
        _lastMotionUtc = null;
    }
}
