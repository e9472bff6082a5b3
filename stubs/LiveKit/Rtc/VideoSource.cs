// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>Pictures pushed by the application into its published tracks.</summary>
public sealed class VideoSource : IDisposable
{
    private readonly List<LocalVideoTrack> _tracks = [];
    private bool _disposed;

    /// <summary>A source of pictures of the given size.</summary>
    public VideoSource(int width, int height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>Announced width in pixels.</summary>
    public int Width { get; }

    /// <summary>Announced height in pixels.</summary>
    public int Height { get; }

    /// <summary>Creates a track that sends what this source captures once published.</summary>
    public LocalVideoTrack CreateTrack(string name)
    {
        var track = new LocalVideoTrack(name, this);
        lock (_tracks) _tracks.Add(track);
        return track;
    }

    /// <summary>
    /// Sends a picture on every published track of this source, as BGRA. When the link is busy older pictures not yet
    /// sent are dropped; the wire carries no rotation, so only unrotated pictures are sent as they are meant.
    /// </summary>
    public void CaptureFrame(VideoFrame frame, long timestampUs, VideoRotation rotation = VideoRotation._0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LocalVideoTrack[] tracks;
        lock (_tracks) tracks = [.. _tracks];
        byte[]? bgra = null;
        foreach (var track in tracks)
        {
            if (track.PublishedIn is not { } room || track.Sid is not { } sid || !track.Enabled) continue;
            bgra ??= frame.Type == VideoBufferType.Bgra ? frame.DataBytes : frame.Convert(VideoBufferType.Bgra).DataBytes;
            var length = Math.Min(bgra.Length, frame.Width * frame.Height * 4);
            room.QueueVideo(Wire.EncodeVideo(sid, frame.Width, frame.Height, timestampUs, bgra.AsSpan(0, length)));
        }
    }

    /// <summary>Stops the source; later captures fail.</summary>
    public void Dispose()
    {
        _disposed = true;
        lock (_tracks) _tracks.Clear();
    }
}
