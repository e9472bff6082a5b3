/*
 * Immutable records for a cluster's desired state: a versioned document maps node IDs to per-node
 * slices listing the endpoints assigned to that node, alongside invite records and their
 * summaries.
 */
namespace TelreLia.Core.Cluster;

public sealed record DesiredStateEndpointSlice(
    string Id,
    string ProviderType,
    string Name,
    bool AutoStart,
    string AssignedNodeId,
    IReadOnlyDictionary<string, string> Properties)
{
}

public sealed record DesiredStateSlice(
    string NodeId,
    long Version,
    IReadOnlyList<DesiredStateEndpointSlice> Endpoints)
{
    public static DesiredStateSlice Empty(string nodeId) =>
        new(nodeId, 0, Array.Empty<DesiredStateEndpointSlice>());
}

public sealed record DesiredStateDocument(
    string ClusterId,
    long Version,
    DateTime UpdatedAtUtc,
    IReadOnlyDictionary<string, DesiredStateSlice> SlicesByNodeId)
{
    public static DesiredStateDocument Empty(string clusterId) =>
        new(clusterId, 0, DateTime.UtcNow, new Dictionary<string, DesiredStateSlice>());

    /// <summary>
    /// For a node with no entry, returns a new empty version-0 slice instead of null; that slice is
    /// not stored in the dictionary.
    /// </summary>
    public DesiredStateSlice SliceFor(string nodeId) =>
        SlicesByNodeId.TryGetValue(nodeId, out var slice)
            ? slice
            : DesiredStateSlice.Empty(nodeId);
}

public sealed record ClusterInvite(
    string InviteId,
    string Token,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc,
    string? Note);

/// <summary>
/// Carries invite data without the Token, plus Used and Expired status flags.
/// </summary>
public sealed record ClusterInviteSummary(
    string InviteId,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc,
    string? Note,
    bool Used,
    bool Expired);
