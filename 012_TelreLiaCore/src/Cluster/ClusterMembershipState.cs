/*
 * Caches a node's membership: its role, cluster id, leader location, the PEM certificates and key,
 * and its join time. Standalone builds this state for a node with no leader.
 */
using System;

namespace TelreLia.Core.Cluster;

/// <summary>
/// Represents the cached cluster membership.
/// </summary>
public sealed record class ClusterMembershipState(
    ClusterRole Role,
    string ClusterId,
    string? LeaderNodeId,
    string? LeaderHost,
    int? LeaderPort,
    string? MembershipCertificatePem,
    string? ClusterCaCertificatePem,
    string? LeaderPublicKeyPem,
    DateTime? JoinedAtUtc,
    int? LeaderGrpcPort = null)
{
    /// <summary>
    /// Every field except the role and the cluster id is null, and LeaderGrpcPort is null through
    /// its default.
    /// </summary>
    public static ClusterMembershipState Standalone(string clusterId)
    {
        return new ClusterMembershipState(
            ClusterRole.Standalone,
            clusterId,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }
}
