using System.Collections.Concurrent;

namespace TelreLia.Core.Endpoints;

/// <summary>
/// Keeps the recent log lines of every endpoint, by endpoint id: the lines endpoints write through
/// <see cref="IEndpointMessageLog"/> and a line for each health change of a registered endpoint.
/// An endpoint's lines are dropped when it leaves the registry.
/// </summary>
public sealed class EndpointLogBuffer : EndpointRegistryFollower<IShowEndpoint>, IEndpointMessageLog
{
    /// <summary>Lines kept per endpoint.</summary>
    public const int Capacity = 500;

    private readonly ConcurrentDictionary<string, ConcurrentQueue<EndpointLogEntry>> _logs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (IShowEndpoint Endpoint, EventHandler<EndpointHealth> Handler)> _attached =
        new(StringComparer.Ordinal);

    public EndpointLogBuffer(IEndpointRegistry registry)
        : base(registry)
    {
    }

    /// <summary>Adds a line to the endpoint's log, dropping the oldest beyond <see cref="Capacity"/>.</summary>
    public void Write(string endpointId, string level, string message)
    {
        var queue = _logs.GetOrAdd(endpointId, _ => new ConcurrentQueue<EndpointLogEntry>());
        queue.Enqueue(new EndpointLogEntry(DateTime.UtcNow, level, message));
        while (queue.Count > Capacity) queue.TryDequeue(out _);
    }

    /// <summary>The endpoint's kept lines, oldest first; empty for an unknown endpoint.</summary>
    public IReadOnlyList<EndpointLogEntry> GetRecent(string endpointId) =>
        _logs.TryGetValue(endpointId, out var queue) ? queue.ToArray() : [];

    protected override IEnumerable<string> AttachedIds => _attached.Keys;

    protected override void OnRemoved(string endpointId)
    {
        Detach(endpointId);
        _logs.TryRemove(endpointId, out _);
    }

    protected override void Attach(IShowEndpoint endpoint)
    {
        Detach(endpoint.Id);
        var id = endpoint.Id;
        EventHandler<EndpointHealth> handler = (_, health) => Write(id, LevelOf(health.State),
            string.IsNullOrWhiteSpace(health.Message) ? $"Health: {health.State}" : $"Health: {health.State} ({health.Message})");
        _attached[id] = (endpoint, handler);
        endpoint.HealthChanged += handler;
    }

    protected override void Detach(string endpointId)
    {
        if (_attached.TryRemove(endpointId, out var attached))
        {
            attached.Endpoint.HealthChanged -= attached.Handler;
        }
    }

    private static string LevelOf(EndpointHealthState state) => state switch
    {
        EndpointHealthState.Failed => "Error",
        EndpointHealthState.Degraded => "Warning",
        _ => "Info",
    };
}
