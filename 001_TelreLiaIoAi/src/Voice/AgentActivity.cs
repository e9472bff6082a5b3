/*
 * Lists the five activity states a voice agent can report.
 */
namespace TelreLia.Io.Ai.Voice;

public enum AgentActivity
{
    Idle,
    Listening,
    Thinking,
    Speaking,
    Error,
}
