namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Decides when an NDI® receiver should be rebuilt: when no live video has arrived for a while
/// (stale), when frames keep arriving but neither their clock nor their picture moves (frozen),
/// or on receive errors. Reconnects are spaced so a dead source is not hammered.
/// </summary>
internal sealed class NdiRecvKeepAlive
{
    private const int FrameTypeError = 4;
    /// <summary>NDI receive bandwidth: the low-resolution proxy stream, or the full stream.</summary>
    private const int BandwidthLowest = 0;
    private const int BandwidthHighest = 100;

    internal const long StaleAfterMs = 5000;
    internal const long FrozenAfterMs = 4000;
    internal const long ReconnectIntervalMs = 3000;

    private readonly Func<long> _nowMs;
    private readonly object _gate = new();
    private long _lastVideoMs;
    private long _lastChangeMs;
    private long _lastReconnectMs = long.MinValue / 2;
    private bool _clockSeen;
    private long _lastTimestamp;
    private long _lastTimecode;
    private bool _pictureSeen;
    private ulong _lastFingerprint;

    /// <param name="nowMs">Millisecond clock; null uses Environment.TickCount64.</param>
    public NdiRecvKeepAlive(Func<long>? nowMs)
    {
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        _lastVideoMs = _lastChangeMs = _nowMs();
    }

    /// <summary>Milliseconds since live video last arrived (or since the last (re)connect).</summary>
    public long LastVideoAgeMs
    {
        get { lock (_gate) return _nowMs() - _lastVideoMs; }
    }

    /// <summary>True while the source's clock or picture has moved within the freeze window.</summary>
    public bool ClockLive
    {
        get { lock (_gate) return _clockSeen && _nowMs() - _lastChangeMs < FrozenAfterMs; }
    }

    /// <summary>A receiver was created: gives it the full stale window to deliver video.</summary>
    public void NoteConnected()
    {
        lock (_gate)
        {
            var now = _nowMs();
            _lastVideoMs = now;
            _lastChangeMs = now;
        }
    }

    /// <summary>A reconnect was attempted (whether or not it worked): restarts the windows and the spacing.</summary>
    public void NoteReconnect()
    {
        lock (_gate)
        {
            var now = _nowMs();
            _lastReconnectMs = now;
            _lastVideoMs = now;
            _lastChangeMs = now;
        }
    }

    /// <summary>
    /// For a capture that brought no usable picture: an error asks for a reconnect at once, anything
    /// else once live video has been missing for the stale window. Never within the reconnect spacing.
    /// </summary>
    public bool ShouldReconnect(int frameType)
    {
        lock (_gate)
        {
            var now = _nowMs();
            if (now - _lastReconnectMs < ReconnectIntervalMs)
                return false;
            return frameType == FrameTypeError || now - _lastVideoMs >= StaleAfterMs;
        }
    }

    /// <summary>True when video keeps arriving but neither its clock nor its picture has moved for the freeze window.</summary>
    public bool ShouldReconnectFrozen()
    {
        lock (_gate)
        {
            var now = _nowMs();
            return now - _lastReconnectMs >= ReconnectIntervalMs && now - _lastChangeMs >= FrozenAfterMs;
        }
    }

    /// <summary>Preview runs on the low-resolution proxy stream, full output on the full stream.</summary>
    public int DesiredBandwidth(bool previewOnly) => previewOnly ? BandwidthLowest : BandwidthHighest;

    /// <summary>A frame that was not converted: its clock alone tells whether the source lives.</summary>
    public void NoteVideoClock(long timestamp, long timecode)
    {
        lock (_gate)
        {
            var now = _nowMs();
            if (ClockMovedUnlocked(timestamp, timecode))
            {
                _lastVideoMs = now;
                _lastChangeMs = now;
            }
        }
    }

    /// <summary>
    /// A converted picture. Returns false for a duplicate: the same picture with a clock that has
    /// not moved. Anything else counts as live video.
    /// </summary>
    public bool NotePicture(ulong fingerprint, long timestamp, long timecode)
    {
        lock (_gate)
        {
            var now = _nowMs();
            var clockMoved = ClockMovedUnlocked(timestamp, timecode);
            var pictureChanged = !_pictureSeen || fingerprint != _lastFingerprint;
            _pictureSeen = true;
            _lastFingerprint = fingerprint;
            if (!clockMoved && !pictureChanged)
                return false;
            _lastVideoMs = now;
            _lastChangeMs = now;
            return true;
        }
    }

    /// <summary>
    /// Cheap hash of a 16 x 16 grid of sampled pixels plus the size; equal pictures give equal
    /// values, and nearly any visible change gives another.
    /// </summary>
    public static ulong PictureFingerprint(byte[] bgra, int width, int height)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var hash = offset;
        hash = (hash ^ (uint)width) * prime;
        hash = (hash ^ (uint)height) * prime;
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            return hash;

        for (var gy = 0; gy < 16; gy++)
        {
            var y = (int)((2L * gy + 1) * height / 32);
            for (var gx = 0; gx < 16; gx++)
            {
                var x = (int)((2L * gx + 1) * width / 32);
                var o = (y * width + x) * 4;
                hash = (hash ^ BitConverter.ToUInt32(bgra, o)) * prime;
            }
        }

        return hash;
    }

    /// <summary>Records the clock; true when it differs from the previous frame's (the first frame counts as moved).</summary>
    private bool ClockMovedUnlocked(long timestamp, long timecode)
    {
        var moved = !_clockSeen || timestamp != _lastTimestamp || timecode != _lastTimecode;
        _clockSeen = true;
        _lastTimestamp = timestamp;
        _lastTimecode = timecode;
        return moved;
    }
}
