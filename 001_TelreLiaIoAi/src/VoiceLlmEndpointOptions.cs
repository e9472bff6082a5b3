using TelreLia.Core.Ai;

namespace TelreLia.Io.Ai;

/// <summary>
/// Voice LLM endpoint configuration. The API key is supplied here (per-endpoint).
/// RealtimeUrl, when set, replaces the provider's realtime socket address.
/// </summary>
public sealed record VoiceLlmEndpointOptions(
    string ApiKey,
    string Model,
    string Voice,
    string SystemPrompt,
    string OutputSinkId,
    string[] InputSourceIds,
    int MaxSessionSeconds,
    double KeepWarmSeconds,
    double SilenceTimeoutSeconds,
    double PreRollSeconds,
    bool BargeInCancel,
    ToolPolicy ToolPolicy,
    double VadRmsThreshold = 0,
    bool EnableAgentMemory = false,
    string? MemoryNotes = null,
    double SpeechSpeed = 1.0,
    bool EnableWebSearch = false,
    string Provider = "grok",
    string? RealtimeUrl = null);
