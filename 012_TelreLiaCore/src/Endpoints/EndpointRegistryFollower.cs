using Microsoft.Extensions.Hosting;

namespace TelreLia.Core.Endpoints;

/// <summary>
/// While running, follows every endpoint of type <typeparamref name="TEndpoint"/> in the
/// registry: those already there and those added later are attached, removed ones detached, and
/// all are detached when it stops.
/// </summary>
public abstract class EndpointRegistryFollower<TEndpoint> : IHostedService
    where TEndpoint : class, IShowEndpoint
{
    private readonly IEndpointRegistry _registry;

    protected EndpointRegistryFollower(IEndpointRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>Ids of the endpoints attached now.</summary>
    protected abstract IEnumerable<string> AttachedIds { get; }

    /// <summary>Starts following an endpoint; one replaced under the same id is attached again.</summary>
    protected abstract void Attach(TEndpoint endpoint);

    /// <summary>Stops following an endpoint; unknown ids are ignored.</summary>
    protected abstract void Detach(string endpointId);

    /// <summary>An endpoint left the registry; by default it is detached.</summary>
    protected virtual void OnRemoved(string endpointId) => Detach(endpointId);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _registry.EndpointAdded += OnEndpointAdded;
        _registry.EndpointRemoved += OnEndpointRemoved;
        foreach (var endpoint in _registry.GetAll().OfType<TEndpoint>())
            Attach(endpoint);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _registry.EndpointAdded -= OnEndpointAdded;
        _registry.EndpointRemoved -= OnEndpointRemoved;
        foreach (var id in AttachedIds.ToList())
            Detach(id);
        return Task.CompletedTask;
    }

    private void OnEndpointAdded(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is TEndpoint endpoint) Attach(endpoint);
    }

    private void OnEndpointRemoved(object? sender, EndpointRegistryEventArgs e)
    {
        if (e.Endpoint is TEndpoint) OnRemoved(e.Endpoint.Id);
    }
}
