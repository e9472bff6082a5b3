// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using System.Threading.Channels;
using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>Reads a remote video track's pictures; when the reader falls behind the oldest pictures are dropped.</summary>
public sealed class VideoStream : IAsyncEnumerable<VideoFrameEvent>, IAsyncDisposable
{
    private readonly RemoteVideoTrack? _track;
    private readonly VideoBufferType? _format;
    private readonly Channel<VideoFrameEvent> _frames;

    /// <summary>Starts reading <paramref name="track"/>, converting to <paramref name="format"/> when given, keeping up to <paramref name="capacity"/> unread pictures (0 for the default of 4).</summary>
    public VideoStream(Track track, VideoBufferType? format = null, int capacity = 0)
    {
        _format = format;
        _frames = Channel.CreateBounded<VideoFrameEvent>(
            new BoundedChannelOptions(capacity > 0 ? capacity : 4) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        _track = track as RemoteVideoTrack;
        if (_track is null)
            Complete();
        else
            _track.Add(this);
    }

    /// <inheritdoc />
    public IAsyncEnumerator<VideoFrameEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        => _frames.Reader.ReadAllAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);

    internal void Push(VideoFrame frame, long timestampUs)
    {
        if (_format is { } format && format != frame.Type)
            frame = frame.Convert(format);
        _frames.Writer.TryWrite(new VideoFrameEvent(frame, timestampUs));
    }

    internal void Complete() => _frames.Writer.TryComplete();

    /// <summary>Stops reading the track.</summary>
    public ValueTask DisposeAsync()
    {
        _track?.Remove(this);
        Complete();
        return ValueTask.CompletedTask;
    }
}
