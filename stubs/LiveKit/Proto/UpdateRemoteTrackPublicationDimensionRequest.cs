// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Hints the size a remote video publication is shown at.</summary>
public sealed class UpdateRemoteTrackPublicationDimensionRequest
{
    /// <summary>Handle id of the publication.</summary>
    public ulong TrackPublicationHandle { get; set; }

    /// <summary>Shown width in pixels.</summary>
    public uint Width { get; set; }

    /// <summary>Shown height in pixels.</summary>
    public uint Height { get; set; }
}
