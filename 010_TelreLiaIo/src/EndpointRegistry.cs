using System.Collections.Concurrent;
using TelreLia.Core.Endpoints;

namespace TelreLia.Io;

/// <summary>
/// In-memory registry of the live endpoints, keyed by endpoint id, and of the providers that create
/// endpoints by provider type. Endpoint health changes are re-raised as <see cref="HealthChanged"/>.
/// </summary>
public sealed class EndpointRegistry : IEndpointRegistry
{
    private readonly ConcurrentDictionary<string, IShowEndpoint> _endpoints = new();
    private readonly ConcurrentDictionary<string, IEndpointProvider> _providers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, EventHandler<EndpointHealth>> _healthHandlers = new();

    public event EventHandler<EndpointRegistryEventArgs>? EndpointAdded;
    public event EventHandler<EndpointRegistryEventArgs>? EndpointRemoved;
    public event EventHandler<EndpointHealthEventArgs>? HealthChanged;

    /// <summary>Registers a provider; a later provider for the same type replaces the earlier one.</summary>
    public void RegisterProvider(IEndpointProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        _providers[provider.ProviderType] = provider;
    }

    public IEnumerable<IShowEndpoint> GetAll() => _endpoints.Values.ToList();

    public IShowEndpoint? GetById(string id) => _endpoints.TryGetValue(id, out var endpoint) ? endpoint : null;

    public IEnumerable<IShowEndpoint> GetByKind(EndpointKind kind) =>
        _endpoints.Values.Where(e => e.Kind == kind).ToList();

    public IEnumerable<IShowEndpoint> GetByProvider(string providerType) =>
        _endpoints.Values.Where(e => string.Equals(e.ProviderType, providerType, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Adds the endpoint under its id. Adding the same instance again does nothing, or moves it to its new
    /// id when it was assigned one since; another instance with the same id replaces the one registered.
    /// </summary>
    public void AddEndpoint(IShowEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (_endpoints.TryGetValue(endpoint.Id, out var existing))
        {
            if (ReferenceEquals(existing, endpoint))
                return;
            Unhook(endpoint.Id, existing);
        }

        foreach (var (key, registered) in _endpoints)
        {
            if (ReferenceEquals(registered, endpoint) && _endpoints.TryRemove(key, out _))
                Unhook(key, registered);
        }

        _endpoints[endpoint.Id] = endpoint;
        EventHandler<EndpointHealth> handler = (_, health) =>
            HealthChanged?.Invoke(this, new EndpointHealthEventArgs { EndpointId = endpoint.Id, Health = health });
        _healthHandlers[endpoint.Id] = handler;
        endpoint.HealthChanged += handler;
        EndpointAdded?.Invoke(this, new EndpointRegistryEventArgs { Endpoint = endpoint });
    }

    public async Task<IShowEndpoint> CreateAsync(string providerType, string name, Dictionary<string, object> config, CancellationToken ct = default)
    {
        if (!_providers.TryGetValue(providerType, out var provider))
            throw new InvalidOperationException($"No endpoint provider registered for '{providerType}'.");

        var endpoint = await provider.CreateAsync(name, config, ct).ConfigureAwait(false);
        AddEndpoint(endpoint);
        return endpoint;
    }

    public Task OpenAsync(string id, CancellationToken ct = default) => Require(id).OpenAsync(ct);

    public Task CloseAsync(string id, CancellationToken ct = default) => Require(id).CloseAsync(ct);

    /// <summary>Closes the endpoint if open and drops it from the registry; an unknown id does nothing.</summary>
    public async Task RemoveAsync(string id, CancellationToken ct = default)
    {
        if (!_endpoints.TryRemove(id, out var endpoint))
            return;

        Unhook(id, endpoint);
        if (endpoint.IsOpen)
            await endpoint.CloseAsync(ct).ConfigureAwait(false);
        EndpointRemoved?.Invoke(this, new EndpointRegistryEventArgs { Endpoint = endpoint });
    }

    private IShowEndpoint Require(string id) =>
        GetById(id) ?? throw new KeyNotFoundException($"Endpoint '{id}' is not registered.");

    private void Unhook(string id, IShowEndpoint endpoint)
    {
        if (_healthHandlers.TryRemove(id, out var handler))
            endpoint.HealthChanged -= handler;
    }
}
