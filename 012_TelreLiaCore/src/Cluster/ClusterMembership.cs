using System.Threading;
using System.Threading.Tasks;

namespace TelreLia.Core.Cluster;

/// <summary>
/// The payload of a cluster join request.
/// </summary>
public sealed record ClusterJoinRequest(
    string? LeaderHost,
    int     LeaderPort,
    string  InviteToken,
    bool    AcknowledgeConfigReplacement);

public sealed record ClusterJoinResult(
    bool    Success,
    string? Error,
    string? ClusterId,
    string? LeaderNodeId);

/// <summary>
/// Offer body sent from the joining node to the leader.
/// <c>ProtocolMajor</c>/<c>ProtocolMinor</c> are carried as
/// two separate integers.
/// </summary>
public sealed record ClusterJoinAttempt(
    string InviteToken,
    string NodeId,
    string NodeName,
    string NodePublicKeyPem,
    int    ProtocolMajor,
    int    ProtocolMinor);

/// <summary>
/// Leader's answer to a join attempt. Carries the membership certificate
/// and the cluster CA certificate.
/// </summary>
public sealed record ClusterJoinAccept(
    bool    Success,
    string? Error,
    string? ClusterId,
    string? LeaderNodeId,
    string? LeaderHost,
    int?    LeaderPort,
    string? MembershipCertificatePem,
    string? ClusterCaCertificatePem,
    string? LeaderPublicKeyPem,
    // New nullable fields go at the end so the shape grows additively.
    int?    LeaderGrpcPort = null);

/// <summary>
/// Hook invoked when a node needs to discard its local cluster
/// configuration.
/// </summary>
public interface IClusterConfigResetHandler
{
    /// <summary>
    /// Completion does not prove the configuration is gone: the default implementation does
    /// nothing.
    /// </summary>
    Task ResetLocalConfigAsync(CancellationToken ct = default);
}

/// <summary>
/// Default implementation for builds that do not have a reset hook wired. No-op.
/// </summary>
public sealed class NullClusterConfigResetHandler : IClusterConfigResetHandler
{
    /// <summary>
    /// The class holds no state, so this one shared instance can serve every caller.
    /// </summary>
    public static readonly NullClusterConfigResetHandler Instance = new();

    /// <summary>
    /// Returns an already completed task and never reads the token, so awaiting never throws on
    /// cancellation and no configuration is touched.
    /// </summary>
    public Task ResetLocalConfigAsync(CancellationToken ct = default)
        => Task.CompletedTask;
}
