namespace TelreLia.Cluster;

/// <summary>
/// A host and port a node's cluster gRPC listener binds to.
/// </summary>
public sealed record ClusterEndpoint(string Host, int Port);
