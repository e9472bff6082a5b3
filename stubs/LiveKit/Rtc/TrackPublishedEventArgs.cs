// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>A track another participant published.</summary>
public sealed class TrackPublishedEventArgs(RemoteTrackPublication publication, RemoteParticipant participant) : EventArgs
{
    /// <summary>The new publication.</summary>
    public RemoteTrackPublication Publication { get; } = publication;

    /// <summary>Who published it.</summary>
    public RemoteParticipant Participant { get; } = participant;
}
