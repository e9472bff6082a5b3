namespace TelreLia.Plugins;

/// <summary>
/// Counts faults per plugin instance within a sliding window; an instance that reaches the
/// threshold is parked until <see cref="Reset"/>. Thread-safe; one tracker is shared by all instances.
/// </summary>
public sealed class PluginFaultTracker
{
    /// <summary>Faults within the window that park an instance.</summary>
    public const int DefaultThreshold = 3;

    private readonly int _threshold;
    private readonly TimeSpan _window;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _sync = new();

    public PluginFaultTracker(int threshold = DefaultThreshold, TimeSpan? window = null, TimeProvider? time = null)
    {
        _threshold = Math.Max(1, threshold);
        _window = window ?? TimeSpan.FromMinutes(1);
        _time = time ?? TimeProvider.System;
    }

    /// <summary>True when the instance is parked.</summary>
    public bool IsParked(string instanceId)
    {
        lock (_sync)
        {
            return _entries.TryGetValue(instanceId, out var entry) && entry.Parked;
        }
    }

    /// <summary>Forgets the instance's faults and unparks it.</summary>
    public void Reset(string instanceId)
    {
        lock (_sync)
        {
            _entries.Remove(instanceId);
        }
    }

    /// <summary>
    /// Records a fault now; returns true when the instance is (now) parked because the faults
    /// within the window reached the threshold.
    /// </summary>
    public bool RecordFault(string instanceId)
    {
        var now = _time.GetUtcNow();
        lock (_sync)
        {
            if (!_entries.TryGetValue(instanceId, out var entry))
            {
                entry = new Entry();
                _entries[instanceId] = entry;
            }
            entry.Faults.Enqueue(now);
            while (entry.Faults.Count > 0 && now - entry.Faults.Peek() > _window)
            {
                entry.Faults.Dequeue();
            }
            if (entry.Faults.Count >= _threshold)
            {
                entry.Parked = true;
            }
            return entry.Parked;
        }
    }

    private sealed class Entry
    {
        public Queue<DateTimeOffset> Faults { get; } = new();
        public bool Parked { get; set; }
    }
}
