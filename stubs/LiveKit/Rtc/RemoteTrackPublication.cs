// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A track another participant publishes.</summary>
public sealed class RemoteTrackPublication : TrackPublication
{
    private readonly Room _room;

    internal RemoteTrackPublication(Room room, RemoteParticipant participant, string sid, string name, TrackKind kind)
        : base(sid, name, kind)
    {
        _room = room;
        Participant = participant;
    }

    /// <summary>Who publishes the track.</summary>
    internal RemoteParticipant Participant { get; }

    /// <summary>Asks the server to start or stop sending this track's media; the room reports the start as TrackSubscribed.</summary>
    public void SetSubscribed(bool subscribed)
        => _room.RequestSubscription(Sid, subscribed);
}
