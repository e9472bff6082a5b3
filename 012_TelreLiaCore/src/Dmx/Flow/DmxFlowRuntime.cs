/*
 * Event payloads for the DMX flow runtime: each class sets get-only properties once from its
 * constructor, so handlers can read endpoint output, failover state, graph edits and activation
 * changes but not reassign them.
 */
using System;

namespace TelreLia.Core.Dmx.Flow;

public class DmxFlowOutputReadyEventArgs : EventArgs
{
    public string EndpointId { get; }
    public byte[] Data { get; }

    public DmxFlowOutputReadyEventArgs(string endpointId, byte[] data)
    {
        EndpointId = endpointId;
        // The array reference is stored as passed, so later writes to it by the caller are visible
        // to handlers.
        Data = data;
    }
}

/// <summary>
/// As a positional record, two statuses with equal node id and active source compare equal.
/// </summary>
public record DmxFlowFailoverStatus(string NodeId, DmxFlowFailoverSource ActiveSource);

public class DmxFlowGraphChangedEventArgs : EventArgs
{
    public string GraphId { get; }
    public string GraphName { get; }
    public DmxFlowChangeType ChangeType { get; }

    public DmxFlowGraphChangedEventArgs(string graphId, string graphName, DmxFlowChangeType changeType)
    {
        GraphId = graphId;
        GraphName = graphName;
        ChangeType = changeType;
    }
}

public class DmxFlowActivationChangedEventArgs : EventArgs
{
    public string GraphId { get; }
    public string GraphName { get; }
    public bool IsActive { get; }

    public DmxFlowActivationChangedEventArgs(string graphId, string graphName, bool isActive)
    {
        GraphId = graphId;
        GraphName = graphName;
        IsActive = isActive;
    }
}
