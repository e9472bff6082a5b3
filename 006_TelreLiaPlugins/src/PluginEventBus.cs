using System.Collections.Concurrent;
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
public sealed class PluginEventBus : EndpointRegistryFollower<PluginEndpoint>
{
    private readonly ILogger? _logger;
    private readonly ConcurrentDictionary<string, PluginEndpoint> _attached = new(StringComparer.Ordinal);

    public PluginEventBus(IEndpointRegistry registry, ILogger<PluginEventBus>? logger = null)
        : base(registry)
    {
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

    protected override IEnumerable<string> AttachedIds => _attached.Keys;

    protected override void Attach(PluginEndpoint endpoint)
    {
        Detach(endpoint.Id);
        _attached[endpoint.Id] = endpoint;
        endpoint.EventEmitted += OnInstanceEvent;
    }

    protected override void Detach(string endpointId)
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
