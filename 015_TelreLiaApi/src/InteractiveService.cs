using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using TelreLia.Api.Hubs;
using TelreLia.Core.Endpoints;
using TelreLia.Plugins;

namespace TelreLia.Api;

/// <summary>
/// Connects the show's interactive plugin instances with their web clients on
/// <see cref="InteractiveHub"/>. While running it follows every interactive
/// <see cref="PluginEndpoint"/> in the registry: state changes, broadcasts (to one role or all)
/// and audio requests go to the instance's hub group, and the instance's
/// <see cref="PluginEndpoint.InteractiveClientsProvider"/> lists the clients that joined it.
/// </summary>
public sealed class InteractiveService : EndpointRegistryFollower<PluginEndpoint>
{
    private readonly IEndpointRegistry _registry;
    private readonly IHubContext<InteractiveHub> _hub;
    private readonly ConcurrentDictionary<string, PluginEndpoint> _attached = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, InteractiveClient> _clients = new(StringComparer.Ordinal);

    public InteractiveService(IEndpointRegistry registry, IHubContext<InteractiveHub> hub)
        : base(registry)
    {
        _registry = registry;
        _hub = hub;
    }

    /// <summary>The hub group of every client of an instance.</summary>
    public static string GroupFor(string instanceId) => "ia:" + instanceId;

    /// <summary>The hub group of an instance's clients of one role.</summary>
    public static string GroupFor(string instanceId, string role) => "ia:" + instanceId + ":" + role;

    /// <summary>The interactive plugin instance with this id, or null.</summary>
    public PluginEndpoint? Find(string instanceId) =>
        _registry.GetById(instanceId) is PluginEndpoint { IsInteractive: true } endpoint ? endpoint : null;

    /// <summary>Every interactive plugin instance in the registry.</summary>
    public IReadOnlyList<PluginEndpoint> GetAll() =>
        _registry.GetAll().OfType<PluginEndpoint>().Where(e => e.IsInteractive).OrderBy(e => e.Id, StringComparer.Ordinal).ToList();

    /// <summary>Records a hub connection as a client of an instance (replacing an earlier join of that connection).</summary>
    public InteractiveClient Join(string connectionId, string instanceId, string role, string? surfaceId)
    {
        var client = new InteractiveClient(connectionId, instanceId, role, surfaceId, DateTimeOffset.UtcNow);
        _clients[connectionId] = client;
        return client;
    }

    /// <summary>Forgets a hub connection; unknown connections are ignored.</summary>
    public void Leave(string connectionId) => _clients.TryRemove(connectionId, out _);

    /// <summary>The client a hub connection joined as, or null.</summary>
    public InteractiveClient? GetClient(string connectionId) =>
        _clients.TryGetValue(connectionId, out var client) ? client : null;

    /// <summary>The clients of an instance, as the plugin reads them with <c>interactive.clients()</c>.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> ClientsOf(string instanceId) =>
        _clients.Values
            .Where(c => c.InstanceId == instanceId)
            .OrderBy(c => c.JoinedAt)
            .Select(c => c.ToRow())
            .ToList();

    /// <summary>
    /// Relays a plugin event: an instance's event (<c>plugin.{id}.{event}</c>) goes to that
    /// instance's clients as <c>event(eventId, payload)</c>; other kinds are ignored.
    /// </summary>
    public Task HandlePluginEventAsync(string kind, IReadOnlyDictionary<string, object?>? payload)
    {
        // The longest matching id wins, so an id that is a prefix of another cannot take its events.
        var instanceId = _attached.Keys
            .Where(id => kind.StartsWith("plugin." + id + ".", StringComparison.Ordinal))
            .OrderByDescending(id => id.Length)
            .FirstOrDefault();
        if (instanceId is null)
        {
            return Task.CompletedTask;
        }
        var eventId = kind[("plugin." + instanceId + ".").Length..];
        return _hub.Clients.Group(GroupFor(instanceId)).SendAsync("event", eventId, payload);
    }

    protected override IEnumerable<string> AttachedIds => _attached.Keys;

    protected override void Attach(PluginEndpoint endpoint)
    {
        Detach(endpoint.Id);
        if (!endpoint.IsInteractive)
        {
            return;
        }
        _attached[endpoint.Id] = endpoint;
        endpoint.InteractiveStateChanged += OnStateChanged;
        endpoint.InteractiveBroadcastRequested += OnBroadcastRequested;
        endpoint.InteractiveAudioRequested += OnAudioRequested;
        var instanceId = endpoint.Id;
        endpoint.InteractiveClientsProvider = () => ClientsOf(instanceId);
    }

    protected override void Detach(string endpointId)
    {
        if (!_attached.TryRemove(endpointId, out var endpoint))
        {
            return;
        }
        endpoint.InteractiveStateChanged -= OnStateChanged;
        endpoint.InteractiveBroadcastRequested -= OnBroadcastRequested;
        endpoint.InteractiveAudioRequested -= OnAudioRequested;
        endpoint.InteractiveClientsProvider = null;
    }

    private void OnStateChanged(object? sender, InteractiveStateChangedEventArgs e) =>
        _ = _hub.Clients.Group(GroupFor(e.InstanceId)).SendAsync("stateChanged", e.Key, e.Value);

    private void OnBroadcastRequested(object? sender, InteractiveBroadcastEventArgs e)
    {
        var group = string.IsNullOrEmpty(e.Role) ? GroupFor(e.InstanceId) : GroupFor(e.InstanceId, e.Role);
        _ = _hub.Clients.Group(group).SendAsync("broadcast", e.Topic, e.Payload);
    }

    private void OnAudioRequested(object? sender, InteractiveAudioEventArgs e)
    {
        var clients = _hub.Clients.Group(GroupFor(e.InstanceId));
        _ = e.PlayOptions is not null
            ? clients.SendAsync("audioPlay", e.PlayOptions)
            : clients.SendAsync("audioStop", e.StopTag);
    }
}
