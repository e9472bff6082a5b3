// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>A remote track whose media now reaches this room.</summary>
public sealed class TrackSubscribedEventArgs(Track track, RemoteTrackPublication publication, RemoteParticipant participant) : EventArgs
{
    /// <summary>The subscribed track.</summary>
    public Track Track { get; } = track;

    /// <summary>Its publication.</summary>
    public RemoteTrackPublication Publication { get; } = publication;

    /// <summary>Who publishes it.</summary>
    public RemoteParticipant Participant { get; } = participant;
}
