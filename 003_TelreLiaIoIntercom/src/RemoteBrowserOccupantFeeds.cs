namespace TelreLia.Io.Intercom;

/// <summary>Freshly minted return feeds and action decks for the current occupant of a remote-browser slot.</summary>
public sealed record RemoteBrowserOccupantFeeds(
    IReadOnlyList<RemoteBrowserFeedJoin> DefaultReturnFeeds,
    IReadOnlyList<RemoteBrowserFeedJoin> OptionalReturnFeeds,
    bool ReturnVideoFillScreen,
    bool AllowAudio,
    bool AllowVideo,
    bool AllowScreenShare,
    bool ViewOnly,
    IReadOnlyList<RemoteBrowserDeckRef> DefaultActionDecks,
    IReadOnlyList<RemoteBrowserDeckRef> OptionalActionDecks);
