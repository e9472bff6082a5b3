// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Picks the simulcast layer of a remote video publication.</summary>
public sealed class SetRemoteTrackPublicationQualityRequest
{
    /// <summary>Handle id of the publication.</summary>
    public ulong TrackPublicationHandle { get; set; }

    /// <summary>The wanted layer.</summary>
    public VideoQuality Quality { get; set; }
}
