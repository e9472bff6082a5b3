using TelreLia.Io.Ai.Voice;

namespace TelreLia.Io.Ai;

/// <summary>Voice LLM supervisor status snapshot.</summary>
public sealed record VoiceLlmStatus(
    string SupervisorState,
    bool SessionActive,
    string? SessionId,
    double SessionElapsedSeconds,
    int MaxSessionSeconds,
    bool ResponseActive,
    IReadOnlyList<VoiceRouteStatus> Routes,
    IReadOnlyList<string> Transcript,
    IReadOnlyList<VoiceConversationStatus> Conversations);

/// <summary>One endpoint's presence-routing entry in the `routes` status field: whether it is
/// enabled and whether it's currently attached to its configured presence source.</summary>
public sealed record VoiceRouteStatus(
    string SourceId,
    string? SourceName,
    bool Enabled,
    bool Attached);
