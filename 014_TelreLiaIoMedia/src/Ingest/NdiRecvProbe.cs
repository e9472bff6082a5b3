namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Counts what an NDI® receive loop sees (captures by frame type, converts, duplicates,
/// reconnects) and measures capture and emit rates, for logs and diagnostics.
/// </summary>
internal sealed class NdiRecvProbe
{
    private const int FrameTypeNone = 0;
    private const int FrameTypeVideo = 1;
    private const int FrameTypeAudio = 2;
    private const int FrameTypeError = 4;
    private const int FrameTypeStatusChange = 100;

    private readonly object _gate = new();
    private readonly RateMeter _captureRate = new();
    private readonly RateMeter _emitRate = new();
    private long _video;
    private long _audio;
    private long _timeouts;
    private long _errors;
    private long _statusChanges;
    private long _convertSkips;
    private long _convertFails;
    private long _duplicates;
    private long _reconnects;
    private string? _lastReason;
    private int _width;
    private int _height;
    private uint _fourCc;

    /// <summary>Counts one return of the capture call by its frame type.</summary>
    public void NoteFrameType(int frameType)
    {
        lock (_gate)
        {
            switch (frameType)
            {
                case FrameTypeNone: _timeouts++; break;
                case FrameTypeVideo: _video++; _captureRate.Note(Environment.TickCount64); break;
                case FrameTypeAudio: _audio++; break;
                case FrameTypeError: _errors++; break;
                case FrameTypeStatusChange: _statusChanges++; break;
            }
        }
    }

    /// <summary>Remembers the geometry and pixel format of the latest video frame.</summary>
    public void NoteVideoHeader(int width, int height, uint fourCc, long timestamp, long timecode)
    {
        lock (_gate)
        {
            _width = width;
            _height = height;
            _fourCc = fourCc;
        }
    }

    public void NoteConvertSkip()
    {
        lock (_gate) _convertSkips++;
    }

    public void NoteConvertFail()
    {
        lock (_gate) _convertFails++;
    }

    /// <summary>Counts a converted picture: emitted when alive, a duplicate otherwise.</summary>
    public void NotePicture(bool alive)
    {
        lock (_gate)
        {
            if (alive) _emitRate.Note(Environment.TickCount64);
            else _duplicates++;
        }
    }

    public void NoteReconnect(string reason)
    {
        lock (_gate)
        {
            _reconnects++;
            _lastReason = reason;
        }
    }

    public NdiRecvStats Snapshot(NdiRecvKeepAlive keepAlive)
    {
        var now = Environment.TickCount64;
        lock (_gate)
        {
            return new NdiRecvStats(
                _video, _audio, _timeouts, _errors, _statusChanges,
                _convertSkips, _convertFails, _duplicates, _reconnects, _lastReason,
                _captureRate.Rate(now), _emitRate.Rate(now),
                keepAlive.LastVideoAgeMs, keepAlive.ClockLive,
                _width, _height, _fourCc == 0 ? null : FourCcText(_fourCc));
        }
    }

    /// <summary>Reads a FourCC as its four ASCII letters, low byte first ('BGRA').</summary>
    private static string FourCcText(uint fourCc) => new(
    [
        (char)(fourCc & 0xff), (char)((fourCc >> 8) & 0xff),
        (char)((fourCc >> 16) & 0xff), (char)((fourCc >> 24) & 0xff)
    ]);

    /// <summary>Events per second over windows of about two seconds; 0 once events stop.</summary>
    private sealed class RateMeter
    {
        private const long WindowMs = 2000;
        private long _windowStart = -1;
        private long _count;
        private long _lastEvent;
        private double _rate;

        public void Note(long nowMs)
        {
            if (_windowStart < 0) _windowStart = nowMs;
            _count++;
            _lastEvent = nowMs;
            var elapsed = nowMs - _windowStart;
            if (elapsed >= WindowMs)
            {
                _rate = _count * 1000.0 / elapsed;
                _count = 0;
                _windowStart = nowMs;
            }
        }

        public double Rate(long nowMs) =>
            _windowStart < 0 || nowMs - _lastEvent > 2 * WindowMs ? 0 : _rate;
    }
}
