namespace TelreLia.Api;

/// <summary>
/// Where a playlist's playback stands: whether it plays, the index and id of its current item
/// (-1 and null before the first start) and the player of that item.
/// </summary>
public sealed record PlaylistPlaybackState(Guid PlaylistId, bool IsPlaying, int Index, Guid? ItemId, Guid? PlayerId);
