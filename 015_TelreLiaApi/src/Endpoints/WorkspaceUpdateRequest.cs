namespace TelreLia.Api.Endpoints;

/// <summary>Body of a plugin-workspace route: a new name and/or LLM endpoint id (empty clears it).</summary>
public sealed record WorkspaceUpdateRequest(string? Name, string? LlmEndpointId);
