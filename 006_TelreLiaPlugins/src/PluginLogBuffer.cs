using System.Collections.Concurrent;
using TelreLia.Core.Endpoints;

namespace TelreLia.Plugins;

/// <summary>
/// Keeps the recent log lines of every registered plugin instance, by instance id, while the
/// instance is registered — also across a replacement of the instance under the same id.
/// </summary>
public sealed class PluginLogBuffer : EndpointRegistryFollower<PluginEndpoint>
{
    /// <summary>Lines kept per instance.</summary>
    public const int Capacity = 500;

    private readonly ConcurrentDictionary<string, ConcurrentQueue<PluginLogEntry>> _logs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (PluginEndpoint Endpoint, EventHandler<PluginLogEntry> Handler)> _attached =
        new(StringComparer.Ordinal);

    public PluginLogBuffer(IEndpointRegistry registry)
        : base(registry)
    {
    }

    /// <summary>The instance's kept lines, oldest first; empty for an unknown instance.</summary>
    public IReadOnlyList<PluginLogEntry> GetRecent(string instanceId) =>
        _logs.TryGetValue(instanceId, out var queue) ? queue.ToArray() : [];

    protected override IEnumerable<string> AttachedIds => _attached.Keys;

    protected override void OnRemoved(string endpointId)
    {
        Detach(endpointId);
        _logs.TryRemove(endpointId, out _);
    }

    protected override void Attach(PluginEndpoint endpoint)
    {
        Detach(endpoint.Id);
        var id = endpoint.Id;
        var queue = _logs.GetOrAdd(id, _ => new ConcurrentQueue<PluginLogEntry>());
        // Lines logged before the buffer attached are taken over once.
        if (queue.IsEmpty)
        {
            foreach (var entry in endpoint.RecentLogs) Append(queue, entry);
        }
        EventHandler<PluginLogEntry> handler = (_, entry) => Append(queue, entry);
        _attached[id] = (endpoint, handler);
        endpoint.LogEntryAdded += handler;
    }

    protected override void Detach(string instanceId)
    {
        if (_attached.TryRemove(instanceId, out var attached))
        {
            attached.Endpoint.LogEntryAdded -= attached.Handler;
        }
    }

    private static void Append(ConcurrentQueue<PluginLogEntry> queue, PluginLogEntry entry)
    {
        queue.Enqueue(entry);
        while (queue.Count > Capacity) queue.TryDequeue(out _);
    }
}
