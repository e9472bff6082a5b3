/*
 * Declares immutable records for a remote browser's join request and the join payload built for
 * it; being records, they compare by value.
 */
namespace TelreLia.Io.Intercom;

/// <summary>
/// Unless a caller sets them, audio and video are allowed, screen share is off, the join is not
/// view-only and DeviceName stays null.
/// </summary>
public sealed record RemoteBrowserJoinRequest(
    string OccupantId,
    string DisplayName,
    bool AllowAudio = true,
    bool AllowVideo = true,
    bool AllowScreenShare = false,
    bool ViewOnly = false,
    string? DeviceName = null);

/// <summary>
/// Return feeds and action decks each come as separate default and optional lists; only
/// ReturnVideoFillScreen defaults to true among the trailing flags.
/// </summary>
public sealed record RemoteBrowserJoinPayload(
    RemoteBrowserSlotStatus Slot,
    string OccupantId,
    bool ViewOnly,
    bool AllowAudio,
    bool AllowVideo,
    bool AllowScreenShare,
    RemoteBrowserPublishJoin Publish,
    IReadOnlyList<RemoteBrowserFeedJoin> DefaultReturnFeeds,
    IReadOnlyList<RemoteBrowserFeedJoin> OptionalReturnFeeds,
    IReadOnlyList<RemoteBrowserDeckRef> DefaultActionDecks,
    IReadOnlyList<RemoteBrowserDeckRef> OptionalActionDecks,
    bool ReturnVideoFillScreen = true,
    bool StartMicrophoneMuted = false,
    bool StartCameraDisabled = false,
    bool OccupancyReused = false);

/// <summary>
/// Order is a plain int; no range or uniqueness is enforced here.
/// </summary>
public sealed record RemoteBrowserDeckRef(string Id, string Name, bool SkipBlanks, int Order);
