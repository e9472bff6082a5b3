// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc.Internal), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;

namespace LiveKit.Rtc.Internal;

/// <summary>Entry point of requests to the SDK's native layer.</summary>
public sealed class FfiClient
{
    /// <summary>The process-wide client.</summary>
    public static FfiClient Instance { get; } = new();

    private FfiClient()
    {
    }

    /// <summary>
    /// Carries out a request. Enabling a publication or track switches its media on or off; the stand-in wire has no
    /// simulcast layers, so dimension and quality hints change nothing.
    /// </summary>
    public void SendRequest(FfiRequest request)
    {
        if (request.EnableRemoteTrackPublication is { } enablePublication
            && FfiHandle.Resolve(enablePublication.TrackPublicationHandle) is RemoteTrackPublication publication)
            publication.SetSubscribed(enablePublication.Enabled);
        if (request.EnableRemoteTrack is { } enableTrack
            && FfiHandle.Resolve(enableTrack.TrackHandle) is Track track)
            track.Enabled = enableTrack.Enabled;
    }
}
