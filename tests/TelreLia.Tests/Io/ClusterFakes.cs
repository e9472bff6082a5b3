// In-process fakes for the cluster desired-state tests: a cluster node whose role the test sets and
// that keeps the slices published to it, an in-memory endpoint config store, and an endpoint
// lifecycle that records what it is asked to do.
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using TelreLia.Io;

namespace TelreLia.Tests.Io;

internal sealed class FakeClusterNode : IClusterService
{
    private ClusterRole _role;

    public Dictionary<string, DesiredStateSlice> Slices { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ShowNodeInfo ThisNode { get; } = new() { NodeId = "n1" };

    public IReadOnlyList<ClusterMemberView> Members { get; set; } = [];

    public ClusterRole Role => _role;

    /// <summary>Changes the role and raises RoleChanged, as an election would.</summary>
    public void BecomeRole(ClusterRole role)
    {
        _role = role;
        RoleChanged?.Invoke(this, role);
    }

    public DesiredStateSlice? GetDesiredStateForNode(string nodeId)
    {
        lock (Slices) return Slices.GetValueOrDefault(nodeId);
    }

    public Task SetDesiredStateAsync(string nodeId, DesiredStateSlice slice, CancellationToken ct = default)
    {
        lock (Slices) Slices[nodeId] = slice;
        return Task.CompletedTask;
    }

    public event EventHandler<ClusterRole>? RoleChanged;
    public event EventHandler<ClusterMemberView>? MemberUpdated { add { } remove { } }

    public bool IsLeader => _role == ClusterRole.Master;
    public string? ClusterId => "test-cluster";
    public string? LeaderUrl => null;
    public string? LeaderNodeId => null;
    public string? MembershipCertificatePem => null;
    public Task<ClusterInvite> CreateInviteAsync(TimeSpan? expiresIn = null, string? note = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<bool> RevokeInviteAsync(string inviteId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<ClusterInviteSummary>> ListInvitesAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ClusterJoinResult> JoinAsync(ClusterJoinRequest request, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ClusterJoinAccept> AcceptJoinAsync(ClusterJoinAttempt attempt, CancellationToken ct = default) => throw new NotSupportedException();
    public Task LeaveAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public string GetDesiredStateHash() => throw new NotSupportedException();
    public Task ApplyDesiredStateAsync(DesiredStateDocument document, CancellationToken ct = default) => throw new NotSupportedException();
    public bool VerifyMembershipCertificate(string nodeId, string presentedCertificatePem) => throw new NotSupportedException();
}

internal sealed class InMemoryEndpointConfigStore : IEndpointConfigStore
{
    public Dictionary<string, EndpointConfig> Configs { get; } = new();

    public Task<IReadOnlyList<EndpointConfig>> LoadAllAsync() => Task.FromResult<IReadOnlyList<EndpointConfig>>(Configs.Values.ToList());

    public Task SaveAsync(EndpointConfig config)
    {
        Configs[config.Id] = config;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string endpointId)
    {
        Configs.Remove(endpointId);
        return Task.CompletedTask;
    }
}

internal sealed class RecordingLifecycle(string thisNodeId) : IEndpointLifecycleService
{
    public List<string> Calls { get; } = [];
    public HashSet<string> Managed { get; } = [];
    public HashSet<string> FailingOpens { get; } = [];

    public Task<IShowEndpoint> OpenEndpointAsync(EndpointConfig config, CancellationToken ct = default)
    {
        Calls.Add("open " + config.Id);
        if (FailingOpens.Contains(config.Id))
            throw new InvalidOperationException("device missing");
        Managed.Add(config.Id);
        return Task.FromResult<IShowEndpoint>(null!);
    }

    public Task CloseEndpointAsync(string configId, CancellationToken ct = default)
    {
        Calls.Add("close " + configId);
        Managed.Remove(configId);
        return Task.CompletedTask;
    }

    public Task RemoveEndpointAsync(string configId, CancellationToken ct = default)
    {
        Calls.Add("remove " + configId);
        Managed.Remove(configId);
        return Task.CompletedTask;
    }

    public bool IsManagedEndpoint(string configId) => Managed.Contains(configId);
    public bool IsAssignedToThisNode(EndpointConfig config) => string.Equals(config.AssignedNodeId, thisNodeId, StringComparison.OrdinalIgnoreCase);
    public bool IsExplicitlyStopped(string configId) => false;
    public IShowEndpoint? GetManagedEndpoint(string configId) => null;
    public Task CloseAllManagedAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task OpenAutoStartEndpointsAsync(CancellationToken ct = default) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
