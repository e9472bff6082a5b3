// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A subscribed video track of another participant.</summary>
public sealed class RemoteVideoTrack : Track
{
    private readonly List<VideoStream> _streams = [];
    private bool _ended;

    internal RemoteVideoTrack(string sid, string name) : base(name, TrackKind.KindVideo)
    {
        Sid = sid;
    }

    /// <summary>Adds a reader; one added after the track ended is finished at once.</summary>
    internal void Add(VideoStream stream)
    {
        lock (_streams)
        {
            if (!_ended)
            {
                _streams.Add(stream);
                return;
            }
        }
        stream.Complete();
    }

    /// <summary>Removes a reader.</summary>
    internal void Remove(VideoStream stream)
    {
        lock (_streams) _streams.Remove(stream);
    }

    /// <summary>Hands a received frame to every reader.</summary>
    internal void Deliver(VideoFrame frame, long timestampUs)
    {
        if (!Enabled) return;
        VideoStream[] readers;
        lock (_streams) readers = [.. _streams];
        foreach (var reader in readers)
            reader.Push(frame, timestampUs);
    }

    /// <summary>Finishes every reader: the track was unsubscribed, unpublished or the room closed.</summary>
    internal void End()
    {
        VideoStream[] readers;
        lock (_streams)
        {
            _ended = true;
            readers = [.. _streams];
            _streams.Clear();
        }
        foreach (var reader in readers)
            reader.Complete();
    }
}
