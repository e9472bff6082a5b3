namespace TelreLia.Api.Endpoints;

/// <summary>Body of a plugin-workspace route: a new workspace, its name, plugin id and template (default <c>device</c>).</summary>
public sealed record WorkspaceCreateRequest(string? Name, string? PluginId, string? Template);
