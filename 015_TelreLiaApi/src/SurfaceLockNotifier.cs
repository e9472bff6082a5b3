/*
 * Hangs one handler on the lock event of each surface the base follower hands to Attach, and
 * forwards every change to hub clients. The dictionary keeps each surface with its own handler, so
 * Detach can unsubscribe that exact delegate after the endpoint leaves the registry.
 */
using System.Collections.Concurrent;
using TelreLia.Api.Hubs;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Surfaces;

namespace TelreLia.Api;

/// <summary>
/// While running, follows every Stream Deck surface in the endpoint registry and pushes each lock
/// change to hub clients as <c>surfaceLockChanged</c>.
/// </summary>
public sealed class SurfaceLockNotifier : EndpointRegistryFollower<StreamDeckSurfaceEndpoint>
{
    private readonly ShowHubNotifier _hub;
    private readonly ConcurrentDictionary<string, (StreamDeckSurfaceEndpoint Surface, Action<bool> Handler)> _attached =
        new(StringComparer.Ordinal);

    public SurfaceLockNotifier(IEndpointRegistry registry, ShowHubNotifier hub) : base(registry)
    {
        _hub = hub;
    }

    protected override IEnumerable<string> AttachedIds => _attached.Keys;

    protected override void Attach(StreamDeckSurfaceEndpoint endpoint)
    {
        // Detaching first means attaching the same id twice never leaves two handlers on one
        // surface.
        Detach(endpoint.Id);
        var id = endpoint.Id;
        // The send is not awaited, so the surface's event is not held up by hub delivery.
        Action<bool> handler = locked => _ = _hub.NotifyAsync("surfaceLockChanged", id, new { id, locked });
        _attached[id] = (endpoint, handler);
        endpoint.LockChanged += handler;
    }

    protected override void Detach(string endpointId)
    {
        if (_attached.TryRemove(endpointId, out var attached))
            attached.Surface.LockChanged -= attached.Handler;
    }
}
