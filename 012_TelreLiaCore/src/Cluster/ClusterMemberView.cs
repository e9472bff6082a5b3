/*
 * Defines value-compared records that describe a cluster member and the health counts of its
 * endpoints. ClusterMemberView carries identity, role, address, load metrics and health, and gives
 * defaults to each optional property that is left unset.
 */
using System;

namespace TelreLia.Core.Cluster;

/// <summary>
/// Represents endpoint aggregate health for one node registration.
/// </summary>
public sealed record class EndpointHealthSummary(
    int TotalCount,
    int HealthyCount,
    int UnhealthyCount)
{
    /// <summary>
    /// Empty has all three counts at zero and serves as the default summary in ClusterMemberView.
    /// </summary>
    public static readonly EndpointHealthSummary Empty = new(0, 0, 0);
}

/// <summary>
/// Stable API view of a cluster member.
/// </summary>
public sealed record class ClusterMemberView
{
    public required string NodeId { get; init; }
    public required string NodeName { get; init; }
    public required ClusterRole Role { get; init; }
    public string Version { get; init; } = "1.0.0";
    public string? Address { get; init; }
    public int Port { get; init; }
    public double LatencyMs { get; init; }
    public double CpuPercent { get; init; }
    public double MemoryMb { get; init; }
    public double DiskFreeMb { get; init; }
    /// <summary>
    /// Defaults to an empty string instead of null when no hash is given.
    /// </summary>
    public string AppliedDesiredStateHash { get; init; } = string.Empty;
    public EndpointHealthSummary EndpointHealthSummary { get; init; } = EndpointHealthSummary.Empty;
    public bool IsHealthy { get; init; } = true;
    /// <summary>
    /// Defaults to the UTC time at which the view object is created, not to when the member was
    /// last heard from.
    /// </summary>
    public DateTime LastSeen { get; init; } = DateTime.UtcNow;
}
