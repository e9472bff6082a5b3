/*
 * Declares the cluster contracts. The service handles membership, invites, certificates and
 * per-node desired-state slices. The transport sends byte payloads to a node by topic. One hook
 * applies a slice to endpoints and another publishes endpoint configs. The service exposes role,
 * leader and members as properties and raises events when a member or the role changes.
 */
namespace TelreLia.Core.Cluster;

public interface IClusterDesiredStateEndpointApplier
{
    /// <summary>
    /// previous is nullable, so an applier receives the prior slice when there is one and null
    /// otherwise.
    /// </summary>
    Task ApplySliceAsync(DesiredStateSlice slice, DesiredStateSlice? previous, CancellationToken ct = default);
}

public interface IClusterDesiredStatePublisher
{
    Task PublishEndpointConfigsAsync(CancellationToken ct = default);
}

public interface IClusterService
{
    ClusterRole Role { get; }
    ShowNodeInfo ThisNode { get; }
    bool IsLeader { get; }
    string? ClusterId { get; }
    IReadOnlyList<ClusterMemberView> Members { get; }
    string? LeaderUrl { get; }
    string? LeaderNodeId { get; }
    string? MembershipCertificatePem { get; }

    /// <summary>
    /// expiresIn and note are both optional; a null expiresIn leaves the invite's lifetime to the
    /// implementation.
    /// </summary>
    Task<ClusterInvite> CreateInviteAsync(TimeSpan? expiresIn = null, string? note = null, CancellationToken ct = default);
    Task<bool> RevokeInviteAsync(string inviteId, CancellationToken ct = default);
    Task<IReadOnlyList<ClusterInviteSummary>> ListInvitesAsync(CancellationToken ct = default);
    Task<ClusterJoinResult> JoinAsync(ClusterJoinRequest request, CancellationToken ct = default);
    Task<ClusterJoinAccept> AcceptJoinAsync(ClusterJoinAttempt attempt, CancellationToken ct = default);
    Task LeaveAsync(CancellationToken ct = default);

    string GetDesiredStateHash();
    DesiredStateSlice? GetDesiredStateForNode(string nodeId);
    Task SetDesiredStateAsync(string nodeId, DesiredStateSlice slice, CancellationToken ct = default);
    Task ApplyDesiredStateAsync(DesiredStateDocument document, CancellationToken ct = default);

    bool VerifyMembershipCertificate(string nodeId, string presentedCertificatePem);

    event EventHandler<ClusterMemberView> MemberUpdated;
    event EventHandler<ClusterRole> RoleChanged;
}

public interface IClusterTransport
{
    ShowNodeInfo ThisNode { get; }
    IReadOnlyList<ClusterMember> Members { get; }
    bool IsLeader { get; }

    /// <summary>
    /// The payload is raw bytes addressed by target node id and topic string, and the Boolean
    /// result reports the send's outcome.
    /// </summary>
    Task<bool> SendAsync(string targetNodeId, string topic, byte[] payload, CancellationToken ct = default);

    event EventHandler<ClusterMessageEventArgs> MessageReceived;
}
