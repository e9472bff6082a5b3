namespace TelreLia.Core.Ai;

/// <summary>
/// AI Tool Catalog contract: the model-visible tool
/// set for a ToolPolicy, rebuilt from the live command catalog (scripting API methods
/// (with an AI MCP tag), commands, presets) on every request and filtered through the
/// ShowAgent policy. Implemented in Web (ModuleRegistry); resolved by the AI
/// Conversation Endpoint single-shot tool turn, the ShowAgent prompt helpers, and the
/// MCP tool list.
/// </summary>
public interface IToolCatalog
{
    /// <summary>
    /// Rebuilt from the live catalog on every call, so the result should not be cached across
    /// command or preset changes.
    /// </summary>
    Task<IReadOnlyList<ToolDefinition>> GetToolsAsync(ToolPolicy policy, CancellationToken ct = default);
}

/// <summary>
/// Runs one model-requested tool call; the same ToolPolicy used to list tools must be passed so a
/// tool outside it cannot be invoked.
/// </summary>
public interface IToolInvoker
{
    /// <summary>
    /// argumentsJson is the raw model-supplied argument text; callerId identifies the requesting
    /// conversation or agent.
    /// </summary>
    Task<ToolResult> InvokeAsync(string toolName, string argumentsJson, ToolPolicy policy, string callerId, CancellationToken ct = default);
}
