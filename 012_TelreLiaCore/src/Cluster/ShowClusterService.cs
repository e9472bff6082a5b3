/*
 * Defines settable descriptions of a show node and of the cluster members it sees. ShowNodeInfo
 * takes its identity, host name and start time from the local machine when created, while
 * ClusterMember requires an id, host name and address at creation.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;

namespace TelreLia.Core.Cluster;

public class ShowNodeInfo
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the id keeps only the first 12 of
    /// them.
    /// </summary>
    public string NodeId { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
    public string NodeName { get; set; } = Environment.MachineName;
    public string Hostname { get; set; } = Environment.MachineName;
    public string Version { get; set; } = "1.0.0";
    public int Port { get; set; } = 7474;
    public ClusterRole Role { get; set; }
    public string? Address { get; set; }
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public bool IsHealthy { get; set; } = true;
}

/// <summary>
/// Cluster member information
/// </summary>
public class ClusterMember
{
    public required string NodeId { get; init; }
    public required string Hostname { get; init; }
    public required string Address { get; init; }
    public int Port { get; init; }
    public ClusterRole Role { get; init; }
    public string Version { get; init; } = "1.0.0";
    /// <summary>
    /// Defaults to the UTC time at which the object is created unless it is set at initialization.
    /// </summary>
    public DateTime LastSeen { get; init; } = DateTime.UtcNow;
    public bool IsHealthy { get; init; } = true;
}
