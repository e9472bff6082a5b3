/*
 * Contract for opening, closing and removing show endpoints by config id, tracking which are
 * managed or explicitly stopped, starting auto-start endpoints and closing all managed ones in
 * bulk; disposal is asynchronous through IAsyncDisposable.
 */
using TelreLia.Core.Endpoints;

namespace TelreLia.Io;

public interface IEndpointLifecycleService : IAsyncDisposable
{
    Task<IShowEndpoint> OpenEndpointAsync(EndpointConfig config, CancellationToken ct = default);
    Task CloseEndpointAsync(string configId, CancellationToken ct = default);
    Task RemoveEndpointAsync(string configId, CancellationToken ct = default);

    bool IsManagedEndpoint(string configId);
    bool IsExplicitlyStopped(string configId);
    IShowEndpoint? GetManagedEndpoint(string configId);

    /// <summary>True if <paramref name="config"/> should be instantiated on this node.</summary>
    bool IsAssignedToThisNode(EndpointConfig config);

    Task CloseAllManagedAsync(CancellationToken ct = default);
    Task OpenAutoStartEndpointsAsync(CancellationToken ct = default);
}
