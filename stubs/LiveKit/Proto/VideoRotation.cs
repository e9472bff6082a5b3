// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>Rotation of a captured video frame.</summary>
public enum VideoRotation
{
    _0 = 0,
    _90 = 1,
    _180 = 2,
    _270 = 3,
}
