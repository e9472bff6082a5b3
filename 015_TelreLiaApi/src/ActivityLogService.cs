using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using TelreLia.Scripting;

namespace TelreLia.Api;

/// <summary>
/// The server's activity log: the last <see cref="Capacity"/> lines written by the server, its
/// commands and, while the service runs, every script activity entry.
/// </summary>
public sealed class ActivityLogService : IHostedService
{
    public const int Capacity = 500;

    private readonly ScriptActivityLog _scriptActivity;
    private readonly ConcurrentQueue<ActivityLogEntry> _entries = new();

    public ActivityLogService(ScriptActivityLog scriptActivity)
    {
        _scriptActivity = scriptActivity;
    }

    /// <summary>Adds a line from <paramref name="source"/> and drops the oldest beyond capacity.</summary>
    public ActivityLogEntry Write(string source, string level, string message)
    {
        var entry = new ActivityLogEntry
        {
            Timestamp = DateTime.UtcNow,
            Source = source,
            Level = level,
            Message = message,
        };
        _entries.Enqueue(entry);
        while (_entries.Count > Capacity) _entries.TryDequeue(out _);
        return entry;
    }

    /// <summary>Adds a line from the server itself (source "system").</summary>
    public ActivityLogEntry WriteSystem(string level, string message) => Write("system", level, message);

    /// <summary>
    /// Up to <paramref name="limit"/> lines, newest first, only those of <paramref name="source"/>
    /// when given.
    /// </summary>
    public IReadOnlyList<ActivityLogEntry> GetRecent(int limit = 100, string? source = null)
    {
        IEnumerable<ActivityLogEntry> entries = _entries.Reverse();
        if (!string.IsNullOrEmpty(source))
        {
            entries = entries.Where(e => string.Equals(e.Source, source, StringComparison.OrdinalIgnoreCase));
        }
        return entries.Take(Math.Max(0, limit)).ToList();
    }

    /// <summary>Starts mirroring script activity into this log.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _scriptActivity.EntryAdded += OnScriptActivity;
        return Task.CompletedTask;
    }

    /// <summary>Stops mirroring script activity.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _scriptActivity.EntryAdded -= OnScriptActivity;
        return Task.CompletedTask;
    }

    private void OnScriptActivity(ScriptActivityEntry entry)
    {
        var level = entry.Outcome switch
        {
            "executed" => "Info",
            "failed" => "Error",
            _ => "Warning",
        };
        Write("script", level, entry.Message);
    }
}
