/*
 * Describes a script run's outcome, either success with an optional value or failure with an
 * error, plus captured log lines.
 */
namespace TelreLia.Scripting;

public class ScriptResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public object? Value { get; init; }
    /// <summary>Output lines captured during the run.</summary>
    public IReadOnlyList<string> Logs { get; init; } = Array.Empty<string>();

    public static ScriptResult Ok(object? value = null, IReadOnlyList<string>? logs = null) =>
        new() { Success = true, Value = value, Logs = logs ?? Array.Empty<string>() };

    /// <summary>
    /// As in Ok, null logs become an empty array, so callers can read Logs without a null check.
    /// </summary>
    public static ScriptResult Fail(string error, IReadOnlyList<string>? logs = null) =>
        new() { Success = false, Error = error, Logs = logs ?? Array.Empty<string>() };
}
