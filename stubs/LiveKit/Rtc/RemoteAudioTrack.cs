// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A subscribed audio track of another participant.</summary>
public sealed class RemoteAudioTrack : Track
{
    private readonly List<AudioStream> _streams = [];
    private bool _ended;

    internal RemoteAudioTrack(string sid, string name) : base(name, TrackKind.KindAudio)
    {
        Sid = sid;
    }

    /// <summary>Adds a reader; one added after the track ended is finished at once.</summary>
    internal void Add(AudioStream stream)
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
    internal void Remove(AudioStream stream)
    {
        lock (_streams) _streams.Remove(stream);
    }

    /// <summary>Hands a received frame to every reader.</summary>
    internal void Deliver(AudioFrame frame)
    {
        if (!Enabled) return;
        AudioStream[] readers;
        lock (_streams) readers = [.. _streams];
        foreach (var reader in readers)
            reader.Push(frame);
    }

    /// <summary>Finishes every reader: the track was unsubscribed, unpublished or the room closed.</summary>
    internal void End()
    {
        AudioStream[] readers;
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
