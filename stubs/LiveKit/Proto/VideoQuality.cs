// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Simulcast layer of a video subscription.</summary>
public enum VideoQuality
{
    QualityLow = 0,
    QualityMedium = 1,
    QualityHigh = 2,
}
