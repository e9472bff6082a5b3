namespace TelreLia.Io.Intercom;

/// <summary>Outcome of re-minting an occupant's feeds: the feeds (200), an unknown slot (404) or a caller that does not hold the slot (403).</summary>
public sealed record RemoteBrowserOccupantFeedsResult(int StatusCode, string? Error, RemoteBrowserOccupantFeeds? Feeds)
{
    /// <summary>True when <see cref="Feeds"/> is set.</summary>
    public bool IsOk => Feeds is not null;

    public static RemoteBrowserOccupantFeedsResult Ok(RemoteBrowserOccupantFeeds feeds) => new(200, null, feeds);

    public static RemoteBrowserOccupantFeedsResult NotFound() => new(404, "Remote slot not found", null);

    public static RemoteBrowserOccupantFeedsResult NotOccupant() => new(403, "You do not hold this remote slot", null);
}
