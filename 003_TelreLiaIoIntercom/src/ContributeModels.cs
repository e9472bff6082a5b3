/*
 * Immutable records carry a contribute session's room connection details, sidecar and egress
 * status, and nested join details for return video and audio.
 */
using System.Collections.Generic;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Alpha and EgressError are optional trailing parameters, defaulting to false and null.
/// </summary>
public sealed record ContributeSessionResult(
    string SessionId,
    string DisplayName,
    string Identity,
    string RoomName,
    string RtcUrl,
    string RtcToken,
    IReadOnlyList<string> DirectRtcUrls,
    bool SidecarReady,
    bool AutoNdi,
    string NdiName,
    string EgressId,
    WebRtcJoinDto ReturnVideo,
    WebRtcJoinDto ReturnAudio,
    string Kind,
    bool Alpha = false,
    string? EgressError = null);

/// <summary>
/// Join fields for one return stream; ContributeSessionResult holds two.
/// </summary>
public sealed record WebRtcJoinDto(
    string RtcUrl,
    string RtcToken,
    string RoomName,
    string Identity,
    string DisplayName,
    IReadOnlyList<string> DirectRtcUrls,
    string Kind);
