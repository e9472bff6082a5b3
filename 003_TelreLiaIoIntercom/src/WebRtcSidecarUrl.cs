using TelreLia.Core.Cluster;

namespace TelreLia.Io.Intercom;

/// <summary>Signal URLs of LiveKit servers run by this node or by other cluster members.</summary>
public static class WebRtcSidecarUrl
{
    /// <summary>Reads the cluster service, when the node has one; set by <see cref="IntercomService"/>.</summary>
    public static Func<IClusterService?>? ClusterAccessor { get; set; }

    /// <summary>This node's cluster id, or null outside a cluster.</summary>
    public static string? LocalNodeId => ClusterAccessor?.Invoke()?.ThisNode.NodeId;

    /// <summary>True when <paramref name="nodeId"/> is blank or names this node.</summary>
    public static bool IsLocalNode(string? nodeId)
    {
        if (string.IsNullOrWhiteSpace(nodeId)) return true;
        var local = LocalNodeId;
        return local is null || string.Equals(nodeId, local, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The signal URL of a LiveKit server listening on <paramref name="httpPort"/> of node <paramref name="nodeId"/>:
    /// loopback for this node, the member's cluster address for another; null when the member or its address is unknown.
    /// </summary>
    public static string? For(string? nodeId, int httpPort)
    {
        if (IsLocalNode(nodeId)) return $"ws://127.0.0.1:{httpPort}";
        var member = ClusterAccessor?.Invoke()?.Members
            .FirstOrDefault(m => string.Equals(m.NodeId, nodeId, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(member?.Address) ? null : $"ws://{member.Address}:{httpPort}";
    }
}
