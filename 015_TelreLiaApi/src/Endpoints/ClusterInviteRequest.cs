namespace TelreLia.Api.Endpoints;

/// <summary>
/// Body of POST /api/v1/cluster/invites; both optional (the invite then lasts 24 h, without a note).
/// </summary>
public sealed record ClusterInviteRequest(TimeSpan? ExpiresIn, string? Note);
