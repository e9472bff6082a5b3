/*
 * Tracks this node's place in a small cluster, where one leader hands out single-use invites,
 * accepts join attempts posted over HTTP and signs each member's certificate with a certificate
 * authority it creates on its first accepted join. A joining node posts its attempt, resets its
 * local configuration, persists the returned membership, registers the leader as a transport peer
 * and sends it a hello. After that, the leader and its members exchange gRPC messages through the
 * transport: hellos and leaves from members, and per-node desired-state documents from the leader.
 * Membership, authority, invites, members, slices and the document version all share one lock;
 * endpoint changes from received documents are serialized by a separate async gate. Membership and
 * authority survive restarts as JSON files written by temp-file moves, while invites and the
 * leader's member list live only in memory.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Cluster.Transport;
using TelreLia.Core.Cluster;
using TelreLia.Core.Storage;
using TelreLia.Io.Network;

namespace TelreLia.Cluster;

/// <summary>
/// The smallest cluster: a leader (Master) that hands out invites and accepts joins, and members
/// (Client) whose endpoints follow the desired state the leader publishes. The node that accepts
/// the first join creates the cluster (its id and certificate authority); each member gets a
/// certificate signed by that authority, which every cluster message carries. There is no
/// election or failover. State lives in &lt;system&gt;/cluster/ (identity.json, membership.json,
/// ca.json), which a join's config reset keeps; invites are kept in memory.
/// </summary>
public sealed class ShowClusterService : IClusterService
{
    /// <summary>
    /// AcceptJoinAsync refuses any attempt whose major version differs; the minor version travels
    /// in the attempt but only appears in the refusal text.
    /// </summary>
    private const int ProtocolMajor = 1;
    private const int ProtocolMinor = 0;
    /// <summary>
    /// Topic names that HandleMessageAsync switches on; a leader and a member must use the same
    /// strings for messages to be routed.
    /// </summary>
    private const string TopicDesiredState = "desired-state";
    private const string TopicMemberHello = "member-hello";
    private const string TopicMemberLeave = "member-leave";
    /// <summary>
    /// Used by CreateInviteAsync when no expiry is given, so an invite made at 10:00 expires at
    /// 10:00 the next day.
    /// </summary>
    private static readonly TimeSpan DefaultInviteLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Settings for the files on disk: web defaults (camelCase names, case-insensitive reading),
    /// indented output, and enums written as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Settings for join bodies and gRPC payloads, and also for the desired-state hash, so changing
    /// them changes every node's hash; enums are serialized as numbers here.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);

    private readonly ClusterOptions _options;
    private readonly GrpcClusterTransport _transport;
    private readonly ServerPortInfo _ports;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServiceProvider _services;
    private readonly ILogger<ShowClusterService> _logger;
    private readonly ClusterIdentity _identity;
    private readonly string _membershipPath;
    private readonly string _caPath;
    /// <summary>
    /// Guards membership, authority, invites, members, slices and the document version and time; it
    /// is taken only in short sections and never held across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one ApplyDesiredStateAsync run at a time, so the version check and the applier's
    /// endpoint changes for one document finish before the next document is examined.
    /// </summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    /// <summary>
    /// Keyed by invite id with ordinal comparison; invites are held only in memory, so a restart
    /// drops all outstanding invites.
    /// </summary>
    private readonly Dictionary<string, InviteState> _invites = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only on the leader, keyed case-insensitively by node id; it is not persisted and is
    /// rebuilt from members' hellos after a restart.
    /// </summary>
    private readonly Dictionary<string, MemberRecord> _members = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// On the leader this holds a slice per node; on a member it holds the member's own slice,
    /// whose version gates the next apply.
    /// </summary>
    private readonly Dictionary<string, DesiredStateSlice> _slices = new(StringComparer.OrdinalIgnoreCase);
    private ClusterMembershipState? _membership;
    private CaFile? _ca;
    /// <summary>
    /// The leader increments this on each SetDesiredStateAsync; a member copies it from the last
    /// applied document; joining and leaving reset it to zero.
    /// </summary>
    private long _documentVersion;
    private DateTime _documentUpdatedAtUtc = DateTime.UtcNow;

    public ShowClusterService(
        ClusterOptions options,
        ShowNodeInfo thisNode,
        GrpcClusterTransport transport,
        SystemDataDirectory systemDir,
        ServerPortInfo ports,
        IHttpClientFactory httpClientFactory,
        IServiceProvider services,
        ILogger<ShowClusterService> logger)
    {
        _options = options;
        ThisNode = thisNode;
        _transport = transport;
        _ports = ports;
        _httpClientFactory = httpClientFactory;
        _services = services;
        _logger = logger;

        // The same cluster directory and identity file are used by the DI registration in the
        // extensions class, so both read one identity, whichever call creates it first.
        var clusterDir = systemDir.CreateDirectory("cluster");
        _identity = LoadOrCreateIdentity(systemDir);
        _membershipPath = Path.Combine(clusterDir, "membership.json");
        _caPath = Path.Combine(clusterDir, "ca.json");

        // With no membership file the node starts standalone; the authority file is loaded only
        // for a Master, because only the leader signs certificates.
        _membership = ReadFile<ClusterMembershipState>(_membershipPath);
        if (_membership is { Role: ClusterRole.Master })
        {
            _ca = ReadFile<CaFile>(_caPath);
        }
        // The node info and the transport's outgoing certificate are set from the persisted
        // membership; the certificate is null when standalone.
        ThisNode.Role = Role;
        _transport.CertificatePem = _membership?.MembershipCertificatePem;
        if (_membership is { Role: ClusterRole.Client } member)
        {
            // Registers the leader as a transport peer at its host and gRPC port so messages to it
            // can be sent.
            SetLeaderPeer(member);
            // The leader keeps member addresses in memory only, so a member announces itself again
            // once its own gRPC listener is up.
            _services.GetService<IHostApplicationLifetime>()?.ApplicationStarted.Register(
                () => _ = SendHelloAsync(CancellationToken.None));
        }

        // The returned task is discarded; HandleMessageAsync catches and logs its own exceptions,
        // so failures do not escape from the transport's event.
        _transport.MessageReceived += (_, e) => _ = HandleMessageAsync(e);
    }

    public ShowNodeInfo ThisNode { get; }

    public ClusterRole Role
    {
        // Missing membership means Standalone; the lock keeps reads consistent with JoinAsync,
        // AcceptJoinAsync and LeaveAsync swapping the field.
        get { lock (_gate) return _membership?.Role ?? ClusterRole.Standalone; }
    }

    public bool IsLeader => Role == ClusterRole.Master;

    public string? ClusterId
    {
        get { lock (_gate) return _membership?.ClusterId; }
    }

    public string? LeaderNodeId
    {
        get { lock (_gate) return _membership?.LeaderNodeId; }
    }

    /// <summary>The leader's web address; null outside a cluster.</summary>
    public string? LeaderUrl
    {
        get
        {
            lock (_gate)
            {
                return _membership is { LeaderHost: { } host, LeaderPort: { } port }
                    ? new UriBuilder(Uri.UriSchemeHttp, host, port).Uri.ToString().TrimEnd('/')
                    : null;
            }
        }
    }

    public string? MembershipCertificatePem
    {
        get { lock (_gate) return _membership?.MembershipCertificatePem; }
    }

    /// <summary>
    /// This node first; on a member also the leader, on the leader every joined member, each at
    /// the address its cluster messages come from.
    /// </summary>
    public IReadOnlyList<ClusterMemberView> Members
    {
        get
        {
            lock (_gate)
            {
                // This node's own entry comes first and carries the current desired-state hash,
                // computed under the same lock.
                var views = new List<ClusterMemberView>
                {
                    new()
                    {
                        NodeId = ThisNode.NodeId,
                        NodeName = ThisNode.NodeName,
                        Role = _membership?.Role ?? ClusterRole.Standalone,
                        Version = ThisNode.Version,
                        Address = ThisNode.Address,
                        Port = ThisNode.Port,
                        AppliedDesiredStateHash = HashLocked(),
                        IsHealthy = ThisNode.IsHealthy,
                    },
                };

                // The leader's display name is unknown to a member, so its id is used; address and
                // last-seen come from the transport peer when present, otherwise from the stored
                // host and join time.
                if (_membership is { Role: ClusterRole.Client, LeaderNodeId: { } leaderId } member)
                {
                    var peer = _transport.GetPeer(leaderId);
                    views.Add(new ClusterMemberView
                    {
                        NodeId = leaderId,
                        NodeName = leaderId,
                        Role = ClusterRole.Master,
                        Address = peer?.Address ?? member.LeaderHost,
                        Port = member.LeaderPort ?? 0,
                        LastSeen = peer?.LastSeen ?? member.JoinedAtUtc ?? DateTime.UtcNow,
                    });
                }
                else if (_membership is { Role: ClusterRole.Master })
                {
                    // Members are listed in order of their join time, each shaped by ViewOf.
                    views.AddRange(_members.Values
                        .OrderBy(m => m.JoinedAtUtc)
                        .Select(ViewOf));
                }

                return views;
            }
        }
    }

    public event EventHandler<ClusterMemberView>? MemberUpdated;
    public event EventHandler<ClusterRole>? RoleChanged;

    /// <summary>A single-use invite whose token a joining node presents; valid for 24 h unless told otherwise.</summary>
    public Task<ClusterInvite> CreateInviteAsync(TimeSpan? expiresIn = null, string? note = null, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // The id is the first 12 hex digits of a new GUID; the token is 24 random bytes shown as
        // 48 lower-case hex digits; expiry is the creation time plus the given or default
        // lifetime.
        var invite = new ClusterInvite(
            Guid.NewGuid().ToString("N")[..12],
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            now,
            now + (expiresIn ?? DefaultInviteLifetime),
            note);
        // An id that already exists is overwritten, replacing that invite.
        lock (_gate) _invites[invite.InviteId] = new InviteState(invite);
        return Task.FromResult(invite);
    }

    /// <summary>Drops an invite so its token is refused; false when no invite has the id.</summary>
    public Task<bool> RevokeInviteAsync(string inviteId, CancellationToken ct = default)
    {
        // Used and expired invites can also be removed this way; nothing else prunes them.
        lock (_gate) return Task.FromResult(_invites.Remove(inviteId));
    }

    public Task<IReadOnlyList<ClusterInviteSummary>> ListInvitesAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            // Used and expired invites stay listed; the expired flag is computed against a single
            // now, taken before the lock.
            IReadOnlyList<ClusterInviteSummary> list = _invites.Values
                .OrderBy(s => s.Invite.CreatedAtUtc)
                .Select(s => new ClusterInviteSummary(
                    s.Invite.InviteId,
                    s.Invite.CreatedAtUtc,
                    s.Invite.ExpiresAtUtc,
                    s.Invite.Note,
                    s.Used,
                    s.Invite.ExpiresAtUtc <= now))
                .ToList();
            return Task.FromResult(list);
        }
    }

    /// <summary>
    /// Joins the cluster led by the node at <see cref="ClusterJoinRequest.LeaderHost"/>: posts a
    /// join attempt to its web port, and once accepted resets this node's local show and endpoint
    /// configuration, stores the membership, turns Client and announces itself to the leader.
    /// </summary>
    public async Task<ClusterJoinResult> JoinAsync(ClusterJoinRequest request, CancellationToken ct = default)
    {
        // The acknowledgement is checked first, before role or leader host, so a request lacking
        // it fails with that message alone.
        if (!request.AcknowledgeConfigReplacement)
        {
            return JoinFailed("Joining replaces this node's local show and endpoint configuration; set acknowledgeConfigReplacement to confirm.");
        }
        if (Role != ClusterRole.Standalone)
        {
            return JoinFailed("This node is already in a cluster; leave it first.");
        }
        if (string.IsNullOrWhiteSpace(request.LeaderHost))
        {
            return JoinFailed("leaderHost is required.");
        }

        // The attempt carries the invite token, this node's id and name, its identity public key
        // (which the leader certifies) and the protocol version.
        var attempt = new ClusterJoinAttempt(
            request.InviteToken,
            ThisNode.NodeId,
            ThisNode.NodeName,
            _identity.PublicKeyPem,
            ProtocolMajor,
            ProtocolMinor);
        // Join attempts go over plain HTTP to the leader's web port, not to its gRPC listener.
        var url = new UriBuilder(Uri.UriSchemeHttp, request.LeaderHost, request.LeaderPort, "/api/v1/cluster/join-attempts").Uri;

        ClusterJoinAccept? accept;
        int status;
        try
        {
            var http = _httpClientFactory.CreateClient();
            using var response = await http.PostAsJsonAsync(url, attempt, WireJson, ct).ConfigureAwait(false);
            status = (int)response.StatusCode;
            // The body is parsed only when it is labelled JSON; any other reply leaves accept null
            // and falls through to the HTTP status message.
            accept = response.Content.Headers.ContentType?.MediaType == "application/json"
                ? await response.Content.ReadFromJsonAsync<ClusterJoinAccept>(WireJson, ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Failures other than the caller's cancellation, such as unreachable hosts or
            // unreadable JSON, become a failed result; cancellation exceptions propagate to the
            // caller.
            _logger.LogWarning(ex, "Cluster join attempt at {Url} failed", url);
            return JoinFailed($"Leader at {url} could not be reached: {ex.Message}");
        }

        if (accept is not { Success: true })
        {
            // The leader's own error text is preferred; without a JSON answer only the status code
            // is reported, for example "HTTP 404".
            return JoinFailed(accept?.Error ?? $"Leader refused the join (HTTP {status}).");
        }
        // Every field needed to act as a member must be present; the leader's web port alone may
        // be missing and then falls back to the port this request used.
        if (accept is not
            {
                ClusterId: { } clusterId,
                LeaderNodeId: { } leaderNodeId,
                MembershipCertificatePem: { } certificatePem,
                ClusterCaCertificatePem: { } caPem,
                LeaderGrpcPort: { } leaderGrpcPort,
            })
        {
            return JoinFailed("The leader's answer lacks the cluster id, certificates or gRPC port.");
        }

        // The reset runs before anything is stored, so if it throws the node has no membership
        // file and stays Standalone; with no handler registered the null handler is used.
        var reset = _services.GetService<IClusterConfigResetHandler>() ?? NullClusterConfigResetHandler.Instance;
        await reset.ResetLocalConfigAsync(ct).ConfigureAwait(false);

        // The leader's host is taken from the request, not from the answer, because that address
        // is the one this node reached.
        var membership = new ClusterMembershipState(
            ClusterRole.Client,
            clusterId,
            leaderNodeId,
            request.LeaderHost,
            accept.LeaderPort ?? request.LeaderPort,
            certificatePem,
            caPem,
            accept.LeaderPublicKeyPem,
            DateTime.UtcNow,
            leaderGrpcPort);
        // The file is written before the in-memory swap, so a crash after this point still
        // restarts the node as a Client.
        WriteFile(_membershipPath, membership);
        lock (_gate)
        {
            // Slices and version are cleared so the leader's first document finds no previous
            // slice and is applied whatever its version.
            _membership = membership;
            _slices.Clear();
            _documentVersion = 0;
        }
        ThisNode.Role = ClusterRole.Client;
        _transport.CertificatePem = certificatePem;
        // The leader must be a registered peer before the hello below can be sent to it.
        SetLeaderPeer(membership);
        _logger.LogInformation("Joined cluster {ClusterId} led by {LeaderNodeId}", clusterId, leaderNodeId);
        RoleChanged?.Invoke(this, ClusterRole.Client);

        // A hello that is not delivered is only logged; the join still reports success, and the
        // hello is sent again when the application next starts.
        await SendHelloAsync(ct).ConfigureAwait(false);
        return new ClusterJoinResult(true, null, clusterId, leaderNodeId);
    }

    /// <summary>
    /// The leader's side of a join: checks the protocol and the invite (known, unused, unexpired;
    /// it is used up here), creates the cluster on the first accept and turns Master, adds the
    /// member and answers with a certificate signed by the cluster's authority (CN = node id).
    /// </summary>
    public Task<ClusterJoinAccept> AcceptJoinAsync(ClusterJoinAttempt attempt, CancellationToken ct = default)
    {
        // Only the major version must match; a differing minor is accepted.
        if (attempt.ProtocolMajor != ProtocolMajor)
        {
            return Task.FromResult(AcceptFailed($"Unsupported cluster protocol {attempt.ProtocolMajor}.{attempt.ProtocolMinor}."));
        }
        if (string.IsNullOrWhiteSpace(attempt.NodeId))
        {
            return Task.FromResult(AcceptFailed("nodeId is required."));
        }

        // The member's key is parsed before taking the lock; a PEM that is not an EC public key
        // refuses the join without touching any invite.
        using var memberKey = ECDsa.Create();
        try
        {
            memberKey.ImportFromPem(attempt.NodePublicKeyPem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return Task.FromResult(AcceptFailed("nodePublicKeyPem is not an EC public key."));
        }

        var becameMaster = false;
        ClusterMemberView view;
        ClusterJoinAccept accept;
        lock (_gate)
        {
            // A Client never accepts joins; a Standalone node becomes the leader here, and a
            // Master adds another member.
            if (_membership is { Role: ClusterRole.Client })
            {
                return Task.FromResult(AcceptFailed("This node is a cluster member, not the leader."));
            }

            // Invites are found by token, not id, with a fixed-time comparison over each stored
            // invite; a null token matches none.
            var invite = _invites.Values.FirstOrDefault(s => TokenEquals(s.Invite.Token, attempt.InviteToken));
            if (invite is null)
            {
                return Task.FromResult(AcceptFailed("Invalid or revoked invite."));
            }
            if (invite.Used)
            {
                return Task.FromResult(AcceptFailed("Invite already used."));
            }
            if (invite.Invite.ExpiresAtUtc <= DateTime.UtcNow)
            {
                return Task.FromResult(AcceptFailed("Invite expired."));
            }
            // The checks run in order (unknown, used, expired), and the invite is marked used
            // before the certificate is issued, so each invite admits one join.
            invite.Used = true;

            if (_membership is null || _ca is null)
            {
                // Runs when there is no membership or no loaded authority; it creates the cluster
                // id, the authority and this node's certificate, and sets the membership as
                // Master.
                CreateClusterLocked();
                becameMaster = true;
            }

            // The authority is loaded with its private key so it can sign; the handle is disposed
            // when the lock section ends.
            using var ca = X509Certificate2.CreateFromPem(_ca!.CertificatePem, _ca.PrivateKeyPem);
            // The member certificate's common name is the joining node id and its key is the one
            // the node sent, which VerifyMembershipCertificate later checks.
            var certificatePem = IssueCertificate(ca, attempt.NodeId, memberKey);
            var record = new MemberRecord(attempt.NodeId, attempt.NodeName, DateTime.UtcNow);
            // A node id that joins again replaces its record, resetting its join time and clearing
            // any known web port.
            _members[attempt.NodeId] = record;
            view = ViewOf(record);

            // The leader host and web port in the answer are this node's Hostname and web console
            // port stored by CreateClusterLocked; the gRPC port is the local listener port.
            var m = _membership!;
            accept = new ClusterJoinAccept(
                true,
                null,
                m.ClusterId,
                ThisNode.NodeId,
                m.LeaderHost,
                m.LeaderPort,
                certificatePem,
                m.ClusterCaCertificatePem,
                _identity.PublicKeyPem,
                _options.LocalEndpoint.Port);
        }

        _logger.LogInformation("Node {NodeId} ({NodeName}) joined cluster {ClusterId}",
            attempt.NodeId, attempt.NodeName, accept.ClusterId);
        // The member is recorded before the role change, so the publisher's first run includes it.
        if (becameMaster)
        {
            // Role change and events are raised outside the lock, so handlers may call back into
            // this service without deadlocking.
            ThisNode.Role = ClusterRole.Master;
            RoleChanged?.Invoke(this, ClusterRole.Master);
        }
        MemberUpdated?.Invoke(this, view);
        return Task.FromResult(accept);
    }

    /// <summary>
    /// Leaves the cluster and runs standalone again. A member tells the leader first; the leader
    /// drops its members and its certificate authority, which ends the cluster.
    /// </summary>
    public async Task LeaveAsync(CancellationToken ct = default)
    {
        ClusterMembershipState? membership;
        // The membership is snapshotted so the leave message and the log use the state from before
        // clearing.
        lock (_gate) membership = _membership;
        if (membership is null)
        {
            return;
        }

        // A member tells its leader with an empty "member-leave" payload; if that fails it is only
        // logged, and the leave proceeds locally anyway.
        if (membership is { Role: ClusterRole.Client, LeaderNodeId: { } leaderId })
        {
            if (!await _transport.SendAsync(leaderId, TopicMemberLeave, [], ct).ConfigureAwait(false))
            {
                _logger.LogWarning("Leader {LeaderNodeId} was not told that this node left", leaderId);
            }
        }

        lock (_gate)
        {
            // All cluster state is dropped in one lock section, so readers see either the full
            // cluster state or none.
            _membership = null;
            _ca = null;
            _members.Clear();
            _slices.Clear();
            _documentVersion = 0;
        }
        // File.Delete does not throw when the file is absent, so a member without ca.json leaves
        // normally.
        File.Delete(_membershipPath);
        File.Delete(_caPath);
        ThisNode.Role = ClusterRole.Standalone;
        // Without peers and a certificate the transport has no one to address and nothing to
        // present.
        _transport.ClearPeers();
        _transport.CertificatePem = null;
        _logger.LogInformation("Left cluster {ClusterId}", membership.ClusterId);
        RoleChanged?.Invoke(this, ClusterRole.Standalone);
    }

    /// <summary>Lower-case hex SHA-256 of this node's desired-state document (slices in node id order).</summary>
    public string GetDesiredStateHash()
    {
        lock (_gate) return HashLocked();
    }

    public DesiredStateSlice? GetDesiredStateForNode(string nodeId)
    {
        // Returns null for a node with no stored slice; the lookup ignores case.
        lock (_gate) return _slices.GetValueOrDefault(nodeId);
    }

    /// <summary>
    /// Stores a node's slice; on the leader a member's slice is also sent to it ("desired-state").
    /// </summary>
    public async Task SetDesiredStateAsync(string nodeId, DesiredStateSlice slice, CancellationToken ct = default)
    {
        bool send;
        lock (_gate)
        {
            // The document version rises on every call, even when the slice is unchanged.
            _slices[nodeId] = slice;
            _documentVersion++;
            _documentUpdatedAtUtc = DateTime.UtcNow;
            // Only a leader sends, and never to itself; the leader's own slice is stored only, and
            // a member's stored slice is not forwarded anywhere.
            send = _membership is { Role: ClusterRole.Master }
                && !string.Equals(nodeId, ThisNode.NodeId, StringComparison.OrdinalIgnoreCase);
        }

        if (send)
        {
            await SendDesiredStateAsync(nodeId, slice, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies this node's slice of a document from the leader when it is newer than the one
    /// applied last: stores it, then opens/closes endpoints through the desired-state applier.
    /// </summary>
    public async Task ApplyDesiredStateAsync(DesiredStateDocument document, CancellationToken ct = default)
    {
        var slice = document.SliceFor(ThisNode.NodeId);
        // The wait comes before the try, so a cancelled wait never reaches Release.
        await _applyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            DesiredStateSlice? previous;
            lock (_gate)
            {
                previous = _slices.GetValueOrDefault(ThisNode.NodeId);
                // Slice versions are compared, not document versions; with stored slice 5, an
                // incoming 5 is ignored and 6 is applied; with nothing stored, any version
                // applies.
                if (previous is not null && slice.Version <= previous.Version)
                {
                    return;
                }
                // The slice and document metadata are stored before the applier runs, so the
                // stored hash reflects the new slice while endpoints are still changing.
                _slices[ThisNode.NodeId] = slice;
                _documentVersion = document.Version;
                _documentUpdatedAtUtc = document.UpdatedAtUtc;
            }

            // Resolved here rather than injected: the applier needs the endpoint lifecycle, which
            // needs this service.
            var applier = _services.GetService<IClusterDesiredStateEndpointApplier>();
            if (applier is null)
            {
                _logger.LogWarning("No desired-state applier is registered; slice {Version} stored only", slice.Version);
                return;
            }
            // The applier receives the new slice and the one it replaces, which is null on the
            // first apply after a join.
            await applier.ApplySliceAsync(slice, previous, ct).ConfigureAwait(false);
            _logger.LogInformation("Applied desired state {Version} ({Count} endpoint(s))",
                slice.Version, slice.Endpoints.Count);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    /// <summary>
    /// True when the certificate chains to this cluster's authority and its common name is
    /// <paramref name="nodeId"/>; false outside a cluster.
    /// </summary>
    public bool VerifyMembershipCertificate(string nodeId, string presentedCertificatePem)
    {
        string? caPem;
        lock (_gate) caPem = _membership?.ClusterCaCertificatePem;
        // Outside a cluster there is no authority PEM, so every certificate is refused, as are
        // blank ids and blank certificates.
        if (string.IsNullOrWhiteSpace(caPem) || string.IsNullOrWhiteSpace(nodeId)
            || string.IsNullOrWhiteSpace(presentedCertificatePem))
        {
            return false;
        }

        try
        {
            using var certificate = X509Certificate2.CreateFromPem(presentedCertificatePem);
            // The common name must equal the id exactly, with ordinal comparison, even though
            // other node id lookups here ignore case.
            if (!string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), nodeId, StringComparison.Ordinal))
            {
                return false;
            }

            using var ca = X509Certificate2.CreateFromPem(caPem);
            using var chain = new X509Chain();
            // The cluster authority is the only trusted root; revocation checks and certificate
            // downloads are off, so the build relies only on the presented certificate and that
            // root.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            return chain.Build(certificate);
        }
        catch (CryptographicException)
        {
            // A PEM that cannot be parsed counts as an invalid membership rather than an error.
            return false;
        }
    }

    /// <summary>
    /// This node's key pair and id from &lt;system&gt;/cluster/identity.json, created on first use.
    /// </summary>
    internal static ClusterIdentity LoadOrCreateIdentity(SystemDataDirectory systemDir)
    {
        // This is the same file the constructor reads, so the id stays the same across restarts
        // once written.
        var path = Path.Combine(systemDir.CreateDirectory("cluster"), "identity.json");
        var identity = ReadFile<ClusterIdentity>(path);
        if (identity is not null)
        {
            return identity;
        }

        // A fresh P-256 key pair; the node id and name come from a new ShowNodeInfo and are
        // persisted together with the key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var node = new ShowNodeInfo();
        identity = new ClusterIdentity(
            node.NodeId,
            node.NodeName,
            key.ExportPkcs8PrivateKeyPem(),
            key.ExportSubjectPublicKeyInfoPem(),
            DateTime.UtcNow);
        WriteFile(path, identity);
        return identity;
    }

    private async Task HandleMessageAsync(ClusterMessageEventArgs e)
    {
        try
        {
            // Topics decide what a message may do; unknown topics are only logged at debug level.
            switch (e.Topic)
            {
                case TopicDesiredState:
                    // A desired-state message is applied only on a Client and only when it comes
                    // from the stored leader id (case-insensitive); anything else is logged and
                    // dropped.
                    if (Role != ClusterRole.Client || !string.Equals(e.FromNodeId, LeaderNodeId, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("Ignored desired state from {NodeId}, which is not this node's leader", e.FromNodeId);
                        return;
                    }
                    var document = JsonSerializer.Deserialize<DesiredStateDocument>(e.Payload, WireJson);
                    if (document is not null)
                    {
                        // No cancellation token is passed, so the apply runs to completion once
                        // started.
                        await ApplyDesiredStateAsync(document).ConfigureAwait(false);
                    }
                    break;

                case TopicMemberHello:
                    // Hellos and leaves matter only to the leader; other nodes silently ignore
                    // them.
                    if (IsLeader)
                    {
                        await OnMemberHelloAsync(e).ConfigureAwait(false);
                    }
                    break;

                case TopicMemberLeave:
                    if (IsLeader)
                    {
                        OnMemberLeave(e.FromNodeId);
                    }
                    break;

                default:
                    _logger.LogDebug("Unhandled cluster topic {Topic} from {NodeId}", e.Topic, e.FromNodeId);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every failure in handling, including bad JSON or applier errors, ends here as a
            // warning, because the caller discards this task.
            _logger.LogWarning(ex, "Cluster message {Topic} from {NodeId} failed", e.Topic, e.FromNodeId);
        }
    }

    /// <summary>
    /// Records the member as seen and sends it its slice; with none stored yet the endpoint
    /// configs are published for every node.
    /// </summary>
    private async Task OnMemberHelloAsync(ClusterMessageEventArgs e)
    {
        // An empty payload gives no hello, and the record then keeps its stored name and web port.
        var hello = e.Payload.Length > 0 ? JsonSerializer.Deserialize<MemberHello>(e.Payload, WireJson) : null;
        ClusterMemberView view;
        DesiredStateSlice? slice;
        lock (_gate)
        {
            // A sender that is not yet recorded, as after a leader restart, gets a new record
            // named from its hello or its id, joined now.
            var record = _members.GetValueOrDefault(e.FromNodeId)
                ?? new MemberRecord(e.FromNodeId, hello?.NodeName ?? e.FromNodeId, DateTime.UtcNow);
            // Values from the hello replace stored ones only where present, so a hello without a
            // name keeps the old name.
            record = record with
            {
                NodeName = hello?.NodeName ?? record.NodeName,
                WebPort = hello?.WebPort ?? record.WebPort,
            };
            _members[e.FromNodeId] = record;
            view = ViewOf(record);
            slice = _slices.GetValueOrDefault(e.FromNodeId);
        }
        MemberUpdated?.Invoke(this, view);

        // A stored slice is resent with the current document version; with none stored, the
        // publisher is asked to publish endpoint configs, if one is registered.
        if (slice is not null)
        {
            await SendDesiredStateAsync(e.FromNodeId, slice, CancellationToken.None).ConfigureAwait(false);
        }
        else if (_services.GetService<IClusterDesiredStatePublisher>() is { } publisher)
        {
            await publisher.PublishEndpointConfigsAsync().ConfigureAwait(false);
        }
    }

    private void OnMemberLeave(string nodeId)
    {
        MemberRecord? record;
        lock (_gate)
        {
            // Leaves from unknown ids are ignored; a known member loses both its record and its
            // slice.
            if (!_members.Remove(nodeId, out record))
            {
                return;
            }
            _slices.Remove(nodeId);
        }
        // The peer is removed before the view is built, so the reported view has no address and is
        // marked unhealthy.
        _transport.RemovePeer(nodeId);
        _logger.LogInformation("Node {NodeId} left the cluster", nodeId);
        MemberUpdated?.Invoke(this, ViewOf(record) with { IsHealthy = false });
    }

    private async Task SendHelloAsync(CancellationToken ct)
    {
        // Role and leader id are read in separate lock sections; the hello is skipped unless this
        // node is a Client with a known leader.
        var leaderId = LeaderNodeId;
        if (Role != ClusterRole.Client || leaderId is null)
        {
            return;
        }

        // The hello carries this node's name and web console port, which the leader shows as the
        // member's port.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new MemberHello(ThisNode.NodeName, _ports.WebConsolePort), WireJson);
        if (!await _transport.SendAsync(leaderId, TopicMemberHello, payload, ct).ConfigureAwait(false))
        {
            _logger.LogWarning("Leader {LeaderNodeId} did not take this node's hello", leaderId);
        }
    }

    private async Task SendDesiredStateAsync(string nodeId, DesiredStateSlice slice, CancellationToken ct)
    {
        DesiredStateDocument document;
        lock (_gate)
        {
            // Each document sent holds only the target node's slice, stamped with the leader's
            // current document version and time.
            document = new DesiredStateDocument(
                _membership?.ClusterId ?? string.Empty,
                _documentVersion,
                _documentUpdatedAtUtc,
                new Dictionary<string, DesiredStateSlice>(StringComparer.OrdinalIgnoreCase) { [nodeId] = slice });
        }

        var payload = JsonSerializer.SerializeToUtf8Bytes(document, WireJson);
        if (!await _transport.SendAsync(nodeId, TopicDesiredState, payload, ct).ConfigureAwait(false))
        {
            // A failed send is not retried here; the member receives its slice again when its next
            // hello arrives.
            _logger.LogDebug("Desired state {Version} not delivered to {NodeId}; it is sent again on its hello",
                slice.Version, nodeId);
        }
    }

    /// <summary>Creates the cluster id, its certificate authority and this node's own certificate; turns Master.</summary>
    private void CreateClusterLocked()
    {
        // The cluster id is a GUID as 32 hex digits, also used in the authority's common name.
        var clusterId = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;

        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName($"TelreLia cluster {clusterId}");
        var request = new CertificateRequest(subject.Build(), caKey, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA with no path-length limit, as a critical extension, so
        // chains to member certificates can be built.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Validity starts five minutes back so peers whose clocks run slightly behind still accept
        // it, and it lasts 20 years.
        using var ca = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(20));
        var caFile = new CaFile(ca.ExportCertificatePem(), caKey.ExportPkcs8PrivateKeyPem());

        // The leader certifies its own identity key with the new authority, just as it does for
        // members.
        using var ownKey = ECDsa.Create();
        ownKey.ImportFromPem(_identity.PublicKeyPem);
        var ownCertificate = IssueCertificate(ca, ThisNode.NodeId, ownKey);

        // The leader records itself with its Hostname, web console port and gRPC listener port;
        // these are the values each join answer passes on.
        var membership = new ClusterMembershipState(
            ClusterRole.Master,
            clusterId,
            ThisNode.NodeId,
            ThisNode.Hostname,
            _ports.WebConsolePort,
            ownCertificate,
            caFile.CertificatePem,
            _identity.PublicKeyPem,
            DateTime.UtcNow,
            _options.LocalEndpoint.Port);
        // Both files are written before the in-memory fields change, all inside the caller's lock.
        WriteFile(_caPath, caFile);
        WriteFile(_membershipPath, membership);
        _ca = caFile;
        _membership = membership;
        _transport.CertificatePem = ownCertificate;
        _logger.LogInformation("Created cluster {ClusterId} with this node as Master", clusterId);
    }

    private static string IssueCertificate(X509Certificate2 ca, string nodeId, ECDsa nodePublicKey)
    {
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(nodeId);
        var request = new CertificateRequest(subject.Build(), nodePublicKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        // 16 random bytes with the top bit cleared, so the serial is read as a positive integer.
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var now = DateTimeOffset.UtcNow;
        // Member certificates last 10 years from five minutes back, within the authority's 20-year
        // span.
        using var certificate = request.Create(ca, now.AddMinutes(-5), now.AddYears(10), serial);
        return certificate.ExportCertificatePem();
    }

    private void SetLeaderPeer(ClusterMembershipState membership)
    {
        // The leader is registered only when its id, host and gRPC port are all known; the host is
        // passed both as name and address.
        if (membership is { LeaderNodeId: { } leaderId, LeaderHost: { } host, LeaderGrpcPort: { } grpcPort })
        {
            _transport.SetPeer(leaderId, host, host, grpcPort, ClusterRole.Master);
        }
    }

    private ClusterMemberView ViewOf(MemberRecord record)
    {
        // Health here means only that the transport holds a peer for the id; the member's applied
        // hash is unknown to the leader and left empty, and its port is the web port from its
        // hello, or 0 if none.
        var peer = _transport.GetPeer(record.NodeId);
        return new ClusterMemberView
        {
            NodeId = record.NodeId,
            NodeName = record.NodeName,
            Role = ClusterRole.Client,
            Address = peer?.Address,
            Port = record.WebPort ?? 0,
            AppliedDesiredStateHash = string.Empty,
            IsHealthy = peer is not null,
            LastSeen = peer?.LastSeen ?? record.JoinedAtUtc,
        };
    }

    private string HashLocked()
    {
        // Slices are copied into an ordinal sorted map so the JSON, and therefore the hash, does
        // not depend on insertion order; version and update time are part of the hash too.
        var document = new DesiredStateDocument(
            _membership?.ClusterId ?? string.Empty,
            _documentVersion,
            _documentUpdatedAtUtc,
            new SortedDictionary<string, DesiredStateSlice>(_slices, StringComparer.Ordinal));
        // SHA-256 over the UTF-8 JSON, given as 64 lower-case hex digits.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document, WireJson)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// A null token never matches; tokens of different byte lengths compare as unequal.
    /// </summary>
    private static bool TokenEquals(string expected, string? presented) =>
        presented is not null
        && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(expected),
            System.Text.Encoding.UTF8.GetBytes(presented));

    private static ClusterJoinResult JoinFailed(string error) => new(false, error, null, null);

    private static ClusterJoinAccept AcceptFailed(string error) =>
        new(false, error, null, null, null, null, null, null, null);

    /// <summary>
    /// A missing file gives null; a file that exists but is not valid JSON throws.
    /// </summary>
    private static T? ReadFile<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), FileJson) : null;

    private static void WriteFile<T>(string path, T value)
    {
        // Writing to a temp file and moving it over the target means readers find either the old
        // file or the complete new one.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, FileJson));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>An invite and whether a join has used it.</summary>
    private sealed class InviteState(ClusterInvite invite)
    {
        public ClusterInvite Invite { get; } = invite;
        /// <summary>
        /// Changed only under the gate, set once by the join that uses the invite.
        /// </summary>
        public bool Used { get; set; }
    }

    /// <summary>A joined member as the leader knows it; WebPort comes with its hello.</summary>
    private sealed record MemberRecord(string NodeId, string NodeName, DateTime JoinedAtUtc, int? WebPort = null);

    /// <summary>The cluster's certificate authority (ca.json), kept by the leader.</summary>
    private sealed record CaFile(string CertificatePem, string PrivateKeyPem);

    /// <summary>The "member-hello" payload.</summary>
    private sealed record MemberHello(string NodeName, int WebPort);
}
