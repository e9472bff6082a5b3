/*
 * Reconciles this node's endpoints with one slice of cluster desired state. ApplySliceAsync first
 * removes endpoints that were in the previous slice but are gone from the new one, through the
 * lifecycle service and then the config store. It then saves every endpoint in the new slice and
 * opens or closes it locally, based on node assignment and AutoStart. Failures removing or opening
 * one endpoint are logged and the loop moves on, while save and close failures propagate.
 */
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io;

/// <summary>
/// Applies desired-state endpoint assignments by opening or closing local
/// endpoints and reconciling the durable configuration store.
/// </summary>
public sealed class ClusterDesiredStateEndpointApplier : IClusterDesiredStateEndpointApplier
{
    private readonly IEndpointConfigStore _store;
    private readonly IEndpointLifecycleService _lifecycle;
    private readonly ILogger<ClusterDesiredStateEndpointApplier> _logger;

    public ClusterDesiredStateEndpointApplier(
        IEndpointConfigStore store,
        IEndpointLifecycleService lifecycle,
        ILogger<ClusterDesiredStateEndpointApplier> logger)
    {
        _store = store;
        _lifecycle = lifecycle;
        _logger = logger;
    }

    public async Task ApplySliceAsync(
        DesiredStateSlice slice,
        DesiredStateSlice? previous,
        CancellationToken ct = default)
    {
        // Ordinal matching treats ids that differ only in case as distinct, so "Ep1" in the
        // previous slice and "ep1" in the new one would remove Ep1.
        var desiredIds = new HashSet<string>(
            slice.Endpoints.Select(e => e.Id),
            StringComparer.Ordinal);

        // Remove endpoints that left the desired slice.
        foreach (var removedId in (previous?.Endpoints.Select(e => e.Id) ?? [])
                     .Where(id => !desiredIds.Contains(id)))
        {
            // A null previous slice removes nothing. Lifecycle removal runs before the store
            // delete, so if removal throws, including on cancellation, the stored config stays.
            try
            {
                await _lifecycle.RemoveEndpointAsync(removedId, ct).ConfigureAwait(false);
                await _store.DeleteAsync(removedId).ConfigureAwait(false);
                _logger.LogInformation(
                    "Desired-state removed endpoint {Id}",
                    removedId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to remove endpoint {Id} that left desired state",
                    removedId);
            }
        }

        // Upsert desired endpoints and open/close based on this node.
        foreach (var desired in slice.Endpoints)
        {
            // Cancellation is checked once per endpoint, so a partly applied slice can remain.
            ct.ThrowIfCancellationRequested();

            // An incoming Dictionary is reused with its own comparer, and any other map is copied
            // into a case-insensitive one.
            var properties = desired.Properties as Dictionary<string, string>
                ?? new Dictionary<string, string>(desired.Properties, StringComparer.OrdinalIgnoreCase);

            // A blank or whitespace AssignedNodeId falls back to slice.NodeId, so "" in slice "n1"
            // becomes "n1".
            var config = new EndpointConfig(
                desired.Id,
                desired.ProviderType,
                desired.Name,
                desired.AutoStart,
                properties,
                string.IsNullOrWhiteSpace(desired.AssignedNodeId)
                    ? slice.NodeId
                    : desired.AssignedNodeId);

            // The config is saved whether or not this node owns it.
            await _store.SaveAsync(config).ConfigureAwait(false);

            if (!_lifecycle.IsAssignedToThisNode(config))
            {
                // Endpoints assigned elsewhere are closed only if this node currently manages
                // them.
                if (_lifecycle.IsManagedEndpoint(config.Id))
                {
                    await _lifecycle.CloseEndpointAsync(config.Id, ct).ConfigureAwait(false);
                }

                continue;
            }

            if (config.AutoStart)
            {
                try
                {
                    await _lifecycle.OpenEndpointAsync(config, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Desired-state open failed for {Name} ({Id})",
                        config.Name,
                        config.Id);
                }
            }
            else if (_lifecycle.IsManagedEndpoint(config.Id))
            {
                await _lifecycle.CloseEndpointAsync(config.Id, ct).ConfigureAwait(false);
            }
        }
    }
}
