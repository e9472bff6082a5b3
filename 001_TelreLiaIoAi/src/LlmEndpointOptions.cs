using TelreLia.Core.Ai;

namespace TelreLia.Io.Ai;

/// <summary>OpenAI-compatible endpoint configuration.</summary>
public sealed record LlmEndpointOptions(
    string BaseUrl,
    string ApiKey,
    string Model,
    string? SystemPrompt,
    double? Temperature,
    int? MaxTokens,
    ToolPolicy ToolPolicy,
    bool EnableAgentMemory = false,
    string? MemoryNotes = null,
    string? ReasoningEffort = null);

/// <summary>One attachment forwarded to the model: the URL of an already
/// uploaded file and the server-side path of that upload.</summary>
public sealed record LlmAttachment(string Url, string Path);
