/*
 * When this node is master, all stored endpoint configs are grouped by assigned node, with
 * unassigned ones going to this node, and a versioned desired-state slice is written for each
 * known node through the cluster service. Publishing starts on a background task from the
 * constructor if the node is already master, and again on each RoleChanged event that reports
 * Master. A semaphore makes runs take turns, so two runs never interleave their version reads and
 * writes. Every target node also gets each webrtc-server config it does not already hold.
 */
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io;

/// <summary>
/// Publishes each node's desired-state endpoint slice from the master's
/// controller config whenever this node becomes master.
/// </summary>
public sealed class ClusterDesiredStatePublisher : IClusterDesiredStatePublisher
{
    private readonly IEndpointConfigStore _store;
    private readonly IClusterService _cluster;
    private readonly ILogger<ClusterDesiredStatePublisher> _logger;
    /// <summary>
    /// One publish at a time, held across the whole load-and-write pass.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ClusterDesiredStatePublisher(
        IEndpointConfigStore store,
        IClusterService cluster,
        ILogger<ClusterDesiredStatePublisher> logger)
    {
        _store = store;
        _cluster = cluster;
        _logger = logger;
        // Fire-and-forget: the handler returns at once, and failures show up only in the log
        // written by PublishInBackgroundAsync.
        _cluster.RoleChanged += (_, role) =>
        {
            if (role == ClusterRole.Master)
                _ = Task.Run(() => PublishInBackgroundAsync());
        };
        if (_cluster.Role == ClusterRole.Master)
            _ = Task.Run(() => PublishInBackgroundAsync());
    }

    /// <summary>
    /// Nothing awaits these background tasks, so any exception is caught and logged here.
    /// </summary>
    private async Task PublishInBackgroundAsync()
    {
        try
        {
            await PublishEndpointConfigsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish desired-state endpoint slices");
        }
    }

    public async Task PublishEndpointConfigsAsync(CancellationToken ct = default)
    {
        if (_cluster.Role != ClusterRole.Master)
            return;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because the role may have changed while this call was
            // queued on the gate.
            if (_cluster.Role != ClusterRole.Master)
                return;

            var thisId = _cluster.ThisNode.NodeId;
            var configs = await _store.LoadAllAsync().ConfigureAwait(false);
            // Targets are this node, every member and every node named in a config, compared
            // case-insensitively, so a node with no configs still gets a slice.
            var nodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { thisId };
            foreach (var m in _cluster.Members)
                nodeIds.Add(m.NodeId);
            foreach (var c in configs)
            {
                if (!string.IsNullOrWhiteSpace(c.AssignedNodeId))
                    nodeIds.Add(c.AssignedNodeId!);
            }

            // A blank AssignedNodeId groups under thisId; configs assigned "B", "b" and "" land in
            // group "B" and this node's group.
            var byNode = configs
                .GroupBy(c => string.IsNullOrWhiteSpace(c.AssignedNodeId) ? thisId : c.AssignedNodeId!,
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var webRtcServers = configs
                .Where(c => string.Equals(c.ProviderType, "webrtc-server",
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var nodeId in nodeIds)
            {
                if (!byNode.TryGetValue(nodeId, out var nodeConfigs))
                    nodeConfigs = new List<EndpointConfig>();

                foreach (var server in webRtcServers)
                {
                    // A server whose Id already sits in this node's list is skipped, so it is
                    // never listed twice.
                    if (nodeConfigs.Any(c => string.Equals(c.Id, server.Id, StringComparison.Ordinal)))
                        continue;
                    // An unassigned server is copied via `with` and pinned to the master, leaving
                    // the shared config unchanged.
                    var copy = string.IsNullOrWhiteSpace(server.AssignedNodeId)
                        ? server with { AssignedNodeId = thisId }
                        : server;
                    nodeConfigs.Add(copy);
                }

                // A blank AssignedNodeId falls back to the target node's id.
                var endpoints = nodeConfigs
                    .Select(c => new DesiredStateEndpointSlice(
                        c.Id,
                        c.ProviderType,
                        c.Name,
                        c.AutoStart,
                        string.IsNullOrWhiteSpace(c.AssignedNodeId) ? nodeId : c.AssignedNodeId,
                        c.Properties))
                    .ToList();

                // The version is one above the stored slice's, or 1 when none exists; stored
                // version 4 gives 5.
                var version = (_cluster.GetDesiredStateForNode(nodeId)?.Version ?? 0L) + 1;
                var slice = new DesiredStateSlice(nodeId, version, endpoints);
                await _cluster.SetDesiredStateAsync(nodeId, slice, ct).ConfigureAwait(false);
            }

            _logger.LogDebug("Published desired-state endpoint slices for {Count} node(s)", nodeIds.Count);
        }
        finally
        {
            _gate.Release();
        }
    }
}
