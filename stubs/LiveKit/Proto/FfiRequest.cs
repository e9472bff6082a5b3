// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>A request to the SDK's native layer; one of its members is set.</summary>
public sealed class FfiRequest
{
    /// <summary>Enables or disables a remote publication.</summary>
    public EnableRemoteTrackPublicationRequest? EnableRemoteTrackPublication { get; set; }

    /// <summary>Hints the size a remote video publication is shown at.</summary>
    public UpdateRemoteTrackPublicationDimensionRequest? UpdateRemoteTrackPublicationDimension { get; set; }

    /// <summary>Picks the simulcast layer of a remote video publication.</summary>
    public SetRemoteTrackPublicationQualityRequest? SetRemoteTrackPublicationQuality { get; set; }

    /// <summary>Enables or disables a remote track.</summary>
    public EnableRemoteTrackRequest? EnableRemoteTrack { get; set; }
}
