namespace TelreLia.Core.Cluster;

using System;

/// <summary>
/// Event args for a topic message sent by a cluster member.
/// </summary>
public class ClusterMessageEventArgs : EventArgs
{
    public required string FromNodeId { get; init; }
    public required string Topic { get; init; }
    /// <summary>
    /// Init stores the array reference, so its bytes can still be changed after construction.
    /// </summary>
    public required byte[] Payload { get; init; }
}
