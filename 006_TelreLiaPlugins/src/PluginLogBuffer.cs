using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using TelreLia.Core.Endpoints;

namespace TelreLia.Plugins;

/// <summary>
/// Keeps the recent log lines of every registered plugin instance, by instance id, while the
/// instance is registered — also across a replacement of the instance under the same id.
/// </summary>
public sealed class PluginLogBuffer : IHostedService
{
    /// <summary>Lines kept per instance.</summary>
    public const int Capacity = 500;

    private readonly IEndpointRegistry _registry;
    private readonly ConcurrentDictionary<string, ConcurrentQueue<PluginLogEntry>> _logs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (PluginEndpoint Endpoint, EventHandler<PluginLogEntry> Handler)> _attached =
        new(StringComparer.Ordinal);

    public PluginLogBuffer(IEndpointRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>The instance's kept lines, oldest first; empty for an unknown instance.</summary>
    public IReadOnlyList<PluginLogEntry> GetRecent(string instanceId) =>
        _logs.TryGetValue(instanceId, out var queue) ? queue.ToArray() : [];

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _registry.EndpointAdded += OnEndpointAdded;
        _registry.EndpointRemoved += OnEndpointRemoved;
        foreach (var endpoint in _registry.GetAll().OfType<PluginEndpoint>())
        {
            Attach(endpoint);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _registry.EndpointAdded -= OnEndpointAdded;
        _registry.EndpointRemoved -= OnEndpointRemoved;
        foreach (var id in _attached.Keys.ToList())
        {
            Detach(id);
        }
        return Task.CompletedTask;
    }

    private void OnEndpointAdded(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is PluginEndpoint endpoint) Attach(endpoint);
    }

    private void OnEndpointRemoved(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is not PluginEndpoint) return;
        Detach(e.Endpoint.Id);
        _logs.TryRemove(e.Endpoint.Id, out _);
    }

    private void Attach(PluginEndpoint endpoint)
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

    private void Detach(string instanceId)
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
