namespace TelreLia.Cluster;

/// <summary>
/// Startup options of this node's cluster membership, filled by
/// <see cref="ClusterServiceCollectionExtensions.AddEvlaVelClustering"/>'s callback.
/// </summary>
public sealed class ClusterOptions
{
    /// <summary>
    /// Where this node's HTTP/2 gRPC listener binds; its port is what members and the leader send
    /// cluster messages to.
    /// </summary>
    public ClusterEndpoint LocalEndpoint { get; set; } = new("0.0.0.0", 7475);
}
