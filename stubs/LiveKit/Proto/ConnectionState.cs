// Stand-in for the LiveKit .NET SDK (LiveKit.Proto), which is not served; see Wire.cs for the transport.

namespace LiveKit.Proto;

/// <summary>State of a room's signalling connection.</summary>
public enum ConnectionState
{
    ConnDisconnected = 0,
    ConnConnected = 1,
    ConnReconnecting = 2,
}
