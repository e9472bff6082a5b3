using System.Collections.Concurrent;
using System.Text.Json;

namespace TelreLia.Scripting;

/// <summary>
/// In-memory, ephemeral store of the last execution result per script. It answers the AI's "verify" step
/// ("what did the script actually do / return last time?") and feeds the GUI's "last run" display. Records are
/// intentionally not persisted.
/// </summary>
public class ScriptLastRunStore
{
    /// <summary>
    /// Measured in UTF-16 chars of the serialized JSON, not bytes.
    /// </summary>
    private const int MaximumSerializedValueLength = 12_000;

    private readonly ConcurrentDictionary<string, ScriptRunRecord> _records = new();

    /// <summary>
    /// Fires after a record has been stored (including manual runs). The MCP layer subscribes to it to push
    /// <c>notifications/resources/updated</c> for the script's <c>evlavel://script/{slug}/last-run</c> resource, so a
    /// supervising MCP client can subscribe once and react to every execution. The handler must be cheap / non-blocking.
    /// </summary>
    public event Action<ScriptRunRecord>? RunRecorded;

    public ScriptRunRecord Record(string scriptId, string scriptName, string source, DateTime startedAtUtc, double durationMs, ScriptResult result, string? invocation = null)
    {
        var record = new ScriptRunRecord
        {
            ScriptId = scriptId,
            ScriptName = scriptName,
            Source = source,
            StartedAtUtc = startedAtUtc,
            DurationMs = Math.Round(durationMs, 1),
            Success = result.Success,
            Error = result.Error,
            Logs = result.Logs,
            Value = ToSerializable(result.Value),
            Invocation = invocation,
        };
        // Last write wins: each script keeps only its latest run, replacing the previous record.
        _records[scriptId] = record;
        // Runs synchronously on the recording thread after the store, so handlers already see this
        // record through Get; a throwing handler propagates to the caller.
        RunRecorded?.Invoke(record);
        return record;
    }

    public ScriptRunRecord? Get(string scriptId) => _records.TryGetValue(scriptId, out var record) ? record : null;

    private static object? ToSerializable(object? value)
    {
        if (value is null) return null;

        var friendly = Runtime.LuaMarshal.ToJsonFriendly(value);
        try
        {
            var json = JsonSerializer.Serialize(friendly);
            // Within the limit the converted object is kept, not the JSON text. Example: 12,001
            // chars becomes an 11,999-char preview plus the ellipsis, 12,000 in all.
            if (json.Length <= MaximumSerializedValueLength) return friendly;

            // An oversized return value (a full script definition, an endpoint dump, seconds of samples) would bloat
            // the model's context and, worse, the embedded {slug}/last-run resource the supervising client routinely
            // re-reads after every run — which is exactly how a single evlavel_run could blow a client's context window
            // without ever triggering "output too long". Keep a preview plus a truncation flag instead.
            return new Dictionary<string, object?> { ["truncated"] = true, ["preview"] = json[..(MaximumSerializedValueLength - 1)] + "…" };
        }
        catch (JsonException)
        {
            // Failures yield a placeholder so the run is still recorded.
            return "<unserializable value>";
        }
        catch (NotSupportedException)
        {
            return "<unserializable value>";
        }
    }
}

public class ScriptRunRecord
{
    public string ScriptId { get; init; } = "";
    public string ScriptName { get; init; } = "";
    public string Source { get; init; } = "manual";
    public DateTime StartedAtUtc { get; init; }
    public double DurationMs { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<string> Logs { get; init; } = Array.Empty<string>();
    public object? Value { get; init; }
    public string? Invocation { get; init; }
}
