using System.Collections.Concurrent;

namespace TelreLia.Scripting;

/// <summary>
/// An entry in the script-execution activity log: one row per script run attempt.
/// Timestamps are UTC.
/// </summary>
public class ScriptActivityEntry
{
    /// <summary>Unique id — lets a UI key or update a row without relying on index positions.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime Timestamp { get; init; }
    public string? ScriptId { get; init; }
    public string? ScriptName { get; init; }
    /// <summary>What triggered the run; defaults to "manual".</summary>
    public string Source { get; init; } = "manual";
    /// <summary>Result of the run attempt; defaults to "executed".</summary>
    public string Outcome { get; init; } = "executed";
    public string Message { get; init; } = "";
}

/// <summary>
/// Bounded in-memory log of recent script-run outcomes, newest-first when listed.
/// </summary>
public class ScriptActivityLog
{
    public const int Capacity = 200;
    private readonly ConcurrentQueue<ScriptActivityEntry> _entries = new();

    /// <summary>Fires for each new activity entry.</summary>
    public event Action<ScriptActivityEntry>? EntryAdded;

    public ScriptActivityEntry Add(string outcome, string message, string? scriptId = null,
                                   string? scriptName = null, string source = "manual")
    {
        var entry = new ScriptActivityEntry
        {
            Timestamp = DateTime.UtcNow, ScriptId = scriptId, ScriptName = scriptName,
            Source = source, Outcome = outcome, Message = message
        };
        _entries.Enqueue(entry);
        while (_entries.Count > Capacity) _entries.TryDequeue(out _);
        // Listeners run synchronously on the adding thread after the entry is queued, so an
        // exception thrown by a handler reaches the caller of Add.
        EntryAdded?.Invoke(entry);
        return entry;
    }

    /// <summary>All entries, newest first.</summary>
    public IReadOnlyList<ScriptActivityEntry> GetAll() => _entries.Reverse().ToList();
}
