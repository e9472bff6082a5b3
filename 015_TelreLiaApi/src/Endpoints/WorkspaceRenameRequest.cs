namespace TelreLia.Api.Endpoints;

/// <summary>Body of a plugin-workspace route: a rename in the workspace tree.</summary>
public sealed record WorkspaceRenameRequest(string? From, string? To);
