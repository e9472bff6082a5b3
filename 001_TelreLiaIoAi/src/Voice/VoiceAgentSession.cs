/*
 * Declares the kinds of command a voice session takes and the states it can be in.
 */
using System.Text.Json;

namespace TelreLia.Io.Ai.Voice;

public enum VoiceCommandKind
{
    OpenSession,
    FlushPreroll,
    Append,
    PauseAppend,
    CloseSession,
    NotifyState,
}

public enum VoiceSessionState
{
    Idle,
    Active,
    Warm,
    Cooldown,
}
