namespace TelreLia.Api;

/// <summary>A hub connection that joined an interactive instance in a role, on a surface.</summary>
public sealed record InteractiveClient(
    string ConnectionId,
    string InstanceId,
    string Role,
    string? SurfaceId,
    DateTimeOffset JoinedAt)
{
    /// <summary>The client as a plugin script sees it.</summary>
    public IReadOnlyDictionary<string, object?> ToRow() => new Dictionary<string, object?>
    {
        ["id"] = ConnectionId,
        ["role"] = Role,
        ["surfaceId"] = SurfaceId,
        ["joinedAt"] = (double)JoinedAt.ToUnixTimeMilliseconds(),
    };
}
