using System.Collections.Generic;
using System.Text.Json.Nodes;
using TelreLia.Core.Ai;

namespace TelreLia.Io.Ai;

/// <summary>
/// Vendor-neutral scoped LLM session. The caller supplies its own system
/// prompt, its own tool list, its own tool dispatcher and optionally a
/// prior history, plus a cap on the number of tool iterations.
/// </summary>
public sealed record LlmScopedSession(
    string SystemPrompt,
    IReadOnlyList<ToolDefinition> Tools,
    LlmScopedToolInvoker InvokeToolAsync,
    IReadOnlyList<JsonObject>? History = null,
    string SessionKind = "scoped",
    int MaxToolIterations = 24);

/// <summary>Result of a scoped completion. <see cref="NewMessages"/> carries
/// the messages produced during the completion so the caller can append them
/// to its own transcript when needed.</summary>
public sealed record LlmScopedResult(
    bool Ok,
    string? Text,
    string? Error,
    string? SessionId,
    IReadOnlyList<JsonObject> NewMessages);
