namespace TelreLia.Api.Hubs;

/// <summary>What <see cref="InteractiveHub.Join"/> returns: the joined instance's state and config.</summary>
public sealed record InteractiveJoinResult(
    string SystemId,
    string Role,
    string? SurfaceId,
    IReadOnlyDictionary<string, object?> State,
    IReadOnlyDictionary<string, object> Config);
