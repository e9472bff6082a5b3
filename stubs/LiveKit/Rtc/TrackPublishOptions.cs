// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

namespace LiveKit.Rtc;

/// <summary>Options of a published track.</summary>
public sealed class TrackPublishOptions
{
    /// <summary>Publish several video layers (announced to the server; the stand-in relays one layer).</summary>
    public bool Simulcast { get; set; }

    /// <summary>Encoder ceiling for video.</summary>
    public VideoEncodingOptions? VideoEncoding { get; set; }
}
