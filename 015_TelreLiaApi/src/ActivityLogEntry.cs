namespace TelreLia.Api;

/// <summary>One line of the server's activity log. Timestamps are UTC.</summary>
public sealed class ActivityLogEntry
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime Timestamp { get; init; }
    /// <summary>Where the line came from: "system", "script", ...</summary>
    public string Source { get; init; } = "system";
    /// <summary>"Info", "Warning" or "Error".</summary>
    public string Level { get; init; } = "Info";
    public string Message { get; init; } = "";
}
