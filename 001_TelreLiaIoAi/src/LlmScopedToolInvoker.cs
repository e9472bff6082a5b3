using TelreLia.Core.Ai;

namespace TelreLia.Io.Ai;

/// <summary>
/// Invokes a tool call by name with its JSON arguments and returns the tool's result.
/// </summary>
public delegate Task<ToolResult> LlmScopedToolInvoker(string callId, string toolName, string argumentsJson, CancellationToken ct);
