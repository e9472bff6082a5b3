/*
 * Holds one model call's outcome: success flag, reply text, error and session id.
 */
using TelreLia.Core.Ai;

namespace TelreLia.Io.Ai;

public sealed record LlmResponse(bool Ok, string? Text, string? Error, string? SessionId);
