using TelreLia.Core.Intercom;
using JetBrains.Annotations;

namespace TelreLia.Io.Intercom;

/// <summary>
/// One WebRTC media source bound to a WebRTC sender/receiver, embedded in a room's
/// source list.
/// </summary>
[PublicAPI]
public sealed record WebRtcSourceDto(string Id, string Kind, string Name, string RoomName,
    string? WebRtcServerId, bool Live, string? NdiName, string? Media, bool IsIfb,
    string? Identity = null, bool? AutoNdi = null, string? SubKind = null, PtzCapability? Ptz = null,
    bool? CaptureLive = null, bool? RtcLive = null);
