namespace TelreLia.Io.Intercom;

/// <summary>
/// Outcome of a join to a remote-browser slot: the join payload (200), an unknown slot (404), a slot another client
/// holds (409, with the holder's name) or a caller that was kicked off it (403).
/// </summary>
public sealed record RemoteBrowserJoinResult(int StatusCode, string? Error, RemoteBrowserJoinPayload? Payload, string? HolderName = null)
{
    /// <summary>True when <see cref="Payload"/> is set.</summary>
    public bool IsOk => Payload is not null;

    public static RemoteBrowserJoinResult Ok(RemoteBrowserJoinPayload payload) => new(200, null, payload);

    public static RemoteBrowserJoinResult NotFound() => new(404, "Remote slot not found", null);

    public static RemoteBrowserJoinResult Occupied(string? holderName) =>
        new(409, holderName is null ? "Remote slot is in use" : $"Remote slot is in use by {holderName}", null, holderName);

    public static RemoteBrowserJoinResult Kicked() => new(403, "You were removed from this remote slot", null);
}
