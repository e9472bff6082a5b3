/*
 * Holds one immutable snapshot of a remote browser slot: its occupant, media permissions, default
 * invite, inbound tracks, return feeds, action decks and event bindings.
 */
using System;
using System.Collections.Generic;
using TelreLia.Core.Intercom;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Record equality compares the list members by reference, not by contents. Omitted deck lists,
/// EventBindings and AutoNdiName are null rather than empty, and ReturnVideoFillScreen is the only
/// optional flag that defaults to true.
/// </summary>
public sealed record RemoteBrowserSlotStatus(
    string Id,
    string Name,
    string Status,
    string? OccupantName,
    DateTimeOffset? OccupiedAt,
    DateTimeOffset? LastHeartbeat,
    bool AllowAudio,
    bool AllowVideo,
    bool AllowScreenShare,
    bool ViewOnly,
    bool AutoNdi,
    string? DefaultInviteId,
    string? DefaultInviteUrl,
    IReadOnlyList<RemoteBrowserInboundTrack> InboundTracks,
    IReadOnlyList<RemoteBrowserFeedRef> DefaultReturnFeeds,
    IReadOnlyList<RemoteBrowserFeedRef> OptionalReturnFeeds,
    DateTime UpdatedAt,
    bool CameraMuted = false,
    bool MicrophoneMuted = false,
    IReadOnlyList<RemoteBrowserDeckRef>? DefaultActionDecks = null,
    IReadOnlyList<RemoteBrowserDeckRef>? OptionalActionDecks = null,
    bool SkipBlankDeckButtons = false,
    bool ReturnVideoFillScreen = true,
    IReadOnlyList<RemoteBrowserEventBinding>? EventBindings = null,
    bool StartMicrophoneMuted = false,
    bool StartCameraDisabled = false,
    string? AutoNdiName = null);
