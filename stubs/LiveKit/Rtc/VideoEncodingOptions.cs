// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>Encoder ceiling of a published video track (the stand-in sends raw frames, so no encoder uses it).</summary>
public sealed class VideoEncodingOptions
{
    /// <summary>Top bitrate in bits per second.</summary>
    public uint MaxBitrate { get; set; }

    /// <summary>Top frame rate.</summary>
    public uint MaxFramerate { get; set; }
}
