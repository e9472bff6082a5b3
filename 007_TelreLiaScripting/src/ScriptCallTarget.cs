/*
 * Immutable record holding a script's identifiers, source and two flags.
 */
namespace TelreLia.Scripting;

/// <summary>
/// AiEnabled defaults to true when callers omit it.
/// </summary>
public sealed record ScriptCallTarget(
    string Id,
    string Name,
    string Slug,
    string Source,
    bool Enabled,
    bool AiEnabled = true);
