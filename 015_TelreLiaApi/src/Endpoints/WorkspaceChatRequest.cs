namespace TelreLia.Api.Endpoints;

/// <summary>Body of a plugin-workspace route: one message to the workspace's builder chat.</summary>
public sealed record WorkspaceChatRequest(string? Message);
