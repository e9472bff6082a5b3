/*
 * Declares two immutable records: a voice-agent command with an optional untyped payload, and a
 * snapshot of one conversation's status.
 */
using System.Collections.Generic;

namespace TelreLia.Io.Ai.Voice;

public sealed record VoiceAgentCommand(VoiceCommandKind Kind, object? Payload = null);

/// <summary>
/// Record equality compares every field, but Transcript compares by list reference, not by its
/// contents.
/// </summary>
public sealed record VoiceConversationStatus(
    string ConversationId,
    string Label,
    string SupervisorState,
    bool SessionActive,
    string? SessionId,
    double SessionElapsedSeconds,
    int MaxSessionSeconds,
    bool ResponseActive,
    IReadOnlyList<string> Transcript,
    string Activity);
