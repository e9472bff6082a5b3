using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;

namespace TelreLia.Plugins;

/// <summary>
/// The show's bus of plugin events. <see cref="EmitAsync"/> delivers an event to
/// <see cref="EventReceived"/>. While running it follows the registry's plugin instances and
/// raises <see cref="InstanceEventEmitted"/> for every event they emit, for the host to relay
/// (through a <see cref="PluginEventPump"/>) back into <see cref="EmitAsync"/>; with no relay
/// attached the bus delivers instance events itself.
/// </summary>
public sealed class PluginEventBus : IHostedService
{
    private readonly IEndpointRegistry _registry;
    private readonly ILogger? _logger;
    private readonly ConcurrentDictionary<string, PluginEndpoint> _attached = new(StringComparer.Ordinal);

    public PluginEventBus(IEndpointRegistry registry, ILogger<PluginEventBus>? logger = null)
    {
        _registry = registry;
        _logger = logger;
    }

    /// <summary>Raised for every event put on the bus.</summary>
    public event EventHandler<PluginEventArgs>? EventReceived;

    /// <summary>Raised on the plugin's thread for every event a plugin instance emits.</summary>
    public event EventHandler<PluginEventArgs>? InstanceEventEmitted;

    /// <summary>Delivers an event of <paramref name="kind"/> to every <see cref="EventReceived"/> subscriber.</summary>
    public Task EmitAsync(string kind, IReadOnlyDictionary<string, object?>? payload)
    {
        var e = new PluginEventArgs { Kind = kind, Payload = payload };
        Deliver(e);
        return Task.CompletedTask;
    }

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
        if (e.Endpoint is PluginEndpoint) Detach(e.Endpoint.Id);
    }

    private void Attach(PluginEndpoint endpoint)
    {
        Detach(endpoint.Id);
        _attached[endpoint.Id] = endpoint;
        endpoint.EventEmitted += OnInstanceEvent;
    }

    private void Detach(string endpointId)
    {
        if (_attached.TryRemove(endpointId, out var endpoint))
        {
            endpoint.EventEmitted -= OnInstanceEvent;
        }
    }

    private void OnInstanceEvent(object? sender, PluginEventArgs e)
    {
        var relay = InstanceEventEmitted;
        if (relay is null)
        {
            Deliver(e);
            return;
        }
        try { relay(sender, e); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Plugin instance event relay failed for {Kind}", e.Kind); }
    }

    private void Deliver(PluginEventArgs e)
    {
        var handlers = EventReceived;
        if (handlers is null) return;
        // Each subscriber runs even when an earlier one throws.
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler<PluginEventArgs>>())
        {
            try { handler(this, e); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Plugin event subscriber failed for {Kind}", e.Kind); }
        }
    }
}
