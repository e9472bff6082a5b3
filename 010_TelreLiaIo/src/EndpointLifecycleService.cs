using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io;

/// <summary>
/// Turns stored endpoint configs into live endpoints: creates them through the factory under the
/// config's id, registers and opens them, closes them (they stay registered) and removes them
/// together with their stored config. Endpoints closed on request are remembered as explicitly
/// stopped, so autostart leaves them closed. As a hosted service it closes its endpoints when the
/// host stops; autostart runs from the start's reconcile, not from <see cref="StartAsync"/>.
/// </summary>
public sealed class EndpointLifecycleService : IEndpointLifecycleService, IHostedService
{
    private readonly EndpointRegistry _registry;
    private readonly IEndpointConfigStore _store;
    private readonly IEndpointFactory _factory;
    private readonly IClusterService _cluster;
    private readonly ILogger<EndpointLifecycleService> _logger;
    private readonly ConcurrentDictionary<string, IShowEndpoint> _managed = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _stopped = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);

    public EndpointLifecycleService(
        EndpointRegistry registry,
        IEndpointConfigStore store,
        IEndpointFactory factory,
        IClusterService cluster,
        ILogger<EndpointLifecycleService> logger)
    {
        _registry = registry;
        _store = store;
        _factory = factory;
        _cluster = cluster;
        _logger = logger;
    }

    /// <summary>
    /// Returns the managed endpoint of the config when it is open; otherwise creates a new one,
    /// gives it the config's id, registers it (replacing a closed instance) and opens it. An open
    /// that throws leaves the endpoint registered with a failed health and rethrows.
    /// </summary>
    public async Task<IShowEndpoint> OpenEndpointAsync(EndpointConfig config, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        var gate = GateFor(config.Id);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _stopped.TryRemove(config.Id, out _);
            _managed.TryGetValue(config.Id, out var existing);
            if (existing is { IsOpen: true })
                return existing;

            var endpoint = _factory.Create(config);
            if (endpoint is EndpointBase created)
                created.AssignId(config.Id);
            _registry.AddEndpoint(endpoint);
            _managed[config.Id] = endpoint;
            if (existing is not null && !ReferenceEquals(existing, endpoint))
                await DisposeQuietlyAsync(existing).ConfigureAwait(false);

            try
            {
                await endpoint.OpenAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (endpoint is EndpointBase failed)
                    failed.OpenFailed(ex.Message);
                throw;
            }

            _logger.LogInformation("Opened endpoint {Name} ({Id}, {Type})", config.Name, config.Id, config.ProviderType);
            return endpoint;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Closes the endpoint if open; it stays registered and is marked explicitly stopped.</summary>
    public async Task CloseEndpointAsync(string configId, CancellationToken ct = default)
    {
        var gate = GateFor(configId);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _stopped[configId] = 0;
            var endpoint = GetManagedEndpoint(configId) ?? _registry.GetById(configId);
            if (endpoint is { IsOpen: true })
                await endpoint.CloseAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Closes the endpoint, drops it from the registry and deletes its stored config.</summary>
    public async Task RemoveEndpointAsync(string configId, CancellationToken ct = default)
    {
        var gate = GateFor(configId);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _managed.TryRemove(configId, out _);
            _stopped.TryRemove(configId, out _);
            await _registry.RemoveAsync(configId, ct).ConfigureAwait(false);
            await _store.DeleteAsync(configId).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public bool IsManagedEndpoint(string configId) => _managed.ContainsKey(configId);

    public bool IsExplicitlyStopped(string configId) => _stopped.ContainsKey(configId);

    public IShowEndpoint? GetManagedEndpoint(string configId) =>
        _managed.TryGetValue(configId, out var endpoint) ? endpoint : null;

    /// <summary>True when the config names no node or names this one.</summary>
    public bool IsAssignedToThisNode(EndpointConfig config) =>
        string.IsNullOrWhiteSpace(config.AssignedNodeId)
        || string.Equals(config.AssignedNodeId, _cluster.ThisNode.NodeId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Closes every open managed endpoint; failures are logged and the rest still close.</summary>
    public async Task CloseAllManagedAsync(CancellationToken ct = default)
    {
        foreach (var (id, endpoint) in _managed.ToArray())
        {
            if (!endpoint.IsOpen)
                continue;
            try
            {
                await endpoint.CloseAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Closing endpoint {Id} failed", id);
            }
        }
    }

    /// <summary>
    /// Opens every stored config marked AutoStart that is assigned to this node and was not
    /// stopped on request; an endpoint that fails to open is logged and the rest still open.
    /// </summary>
    public async Task OpenAutoStartEndpointsAsync(CancellationToken ct = default)
    {
        var configs = await _store.LoadAllAsync().ConfigureAwait(false);
        foreach (var config in configs)
        {
            ct.ThrowIfCancellationRequested();
            if (!config.AutoStart || !IsAssignedToThisNode(config) || IsExplicitlyStopped(config.Id))
                continue;
            try
            {
                await OpenEndpointAsync(config, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Autostart of endpoint {Name} ({Id}) failed", config.Name, config.Id);
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => CloseAllManagedAsync(cancellationToken);

    public ValueTask DisposeAsync() => new(CloseAllManagedAsync());

    /// <summary>Opens, closes and removals of one config run one at a time.</summary>
    private SemaphoreSlim GateFor(string configId) => _gates.GetOrAdd(configId, _ => new SemaphoreSlim(1, 1));

    private async Task DisposeQuietlyAsync(IShowEndpoint endpoint)
    {
        try
        {
            await endpoint.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Disposing a replaced endpoint instance failed");
        }
    }
}
