// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Pixel layout of a video frame buffer (the stand-in carries the packed 32-bit layouts).</summary>
public enum VideoBufferType
{
    Rgba = 0,
    Abgr = 1,
    Argb = 2,
    Bgra = 3,
}
