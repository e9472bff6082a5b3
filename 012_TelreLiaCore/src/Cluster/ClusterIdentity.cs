/*
 * Holds one node's cluster identity: its id, display name, PEM-encoded key pair and creation time
 * in UTC.
 */
namespace TelreLia.Core.Cluster;

public sealed record ClusterIdentity(
    string NodeId,
    string NodeName,
    string PrivateKeyPem,
    string PublicKeyPem,
    DateTime CreatedAtUtc)
{
    /// <summary>
    /// Placeholder with blank strings and the minimum date, built anew on each access.
    /// </summary>
    public static ClusterIdentity Empty => new(
        NodeId: string.Empty,
        NodeName: string.Empty,
        PrivateKeyPem: string.Empty,
        PublicKeyPem: string.Empty,
        CreatedAtUtc: DateTime.MinValue);
}
