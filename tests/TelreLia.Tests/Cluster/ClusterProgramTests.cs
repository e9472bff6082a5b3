using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Google.Protobuf;
using Grpc.Net.Client;
using TelreLia.Cluster.Transport;
using TelreLia.Core.Cluster;
using TelreLia.Tests.Io;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Cluster;

/// <summary>Two started programs on 127.0.0.1, each with its own data folder and ports.</summary>
public sealed class ClusterProgramTests
{
    [Fact]
    public async Task B_joins_on_As_invite_and_opens_the_endpoint_A_assigns_to_its_node()
    {
        await using var a = await TestServer.StartAsync();
        await using var b = await TestServer.StartAsync();
        // B creates an endpoint of its own before joining, so the test can show later that the
        // join wiped it.
        var local = await EndpointProgramTests.PostAsync(b, new { providerType = "virtual-dmx", name = "Before join", autoStart = true });
        var localId = local.Body.GetProperty("id").GetString()!;

        // The join request goes to B, the joiner, carrying A's HTTP port and a token minted by A.
        var join = await JoinAsync(b, a, await InviteTokenAsync(a));
        Assert.Equal(HttpStatusCode.OK, join.Status);
        Assert.True(join.Body.GetProperty("success").GetBoolean());

        var leader = await StatusAsync(a);
        var member = await StatusAsync(b);
        var bNode = NodeId(member);
        Assert.Equal(ClusterRole.Master, Role(leader));
        Assert.Equal(ClusterRole.Client, Role(member));
        Assert.Equal(NodeId(leader), member.GetProperty("leaderNodeId").GetString());
        Assert.Equal(leader.GetProperty("clusterId").GetString(), member.GetProperty("clusterId").GetString());
        // A's member list must contain B's node id after the join.
        Assert.Contains(leader.GetProperty("members").EnumerateArray(), m => m.GetProperty("nodeId").GetString() == bNode);
        // The join replaced B's own endpoint configuration.
        Assert.Equal(HttpStatusCode.NotFound, (await b.Http.GetAsync($"/api/v1/endpoints/{localId}")).StatusCode);

        // The endpoint is created on the leader but assigned to B's node, with a property that
        // must survive the trip.
        var posted = await EndpointProgramTests.PostAsync(a, new { providerType = "virtual-dmx", name = "On B", autoStart = true,
            assignedNodeId = bNode, properties = new Dictionary<string, string> { ["universe"] = "4" } });
        Assert.Equal(HttpStatusCode.OK, posted.Status);
        // A does not open an endpoint assigned to another node, so it reports closed right after
        // creation.
        Assert.False(posted.Body.GetProperty("isOpen").GetBoolean());
        var id = posted.Body.GetProperty("id").GetString()!;

        // Opening on B is asynchronous; WaitUntilAsync polls until B reports the endpoint open.
        Assert.True(await TestServer.WaitUntilAsync(() => IsOpenAsync(b, id)));
        DesiredStateSlice? applied = null;
        // The slice for B's node is read from both sides; equal versions mean B has applied what A
        // last published. applied is kept for the assertion after the loop.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            var published = await a.Http.GetFromJsonAsync<DesiredStateSlice>($"/api/v1/cluster/desired-state/{bNode}");
            applied = await b.Http.GetFromJsonAsync<DesiredStateSlice>($"/api/v1/cluster/desired-state/{bNode}");
            return published!.Version == applied!.Version;
        }));
        // The "universe" property set on A arrives intact in B's applied slice.
        Assert.Equal("4", Assert.Single(applied!.Endpoints, e => e.Id == id).Properties["universe"]);
    }

    [Fact]
    public async Task A_revoked_or_used_invite_is_refused()
    {
        await using var a = await TestServer.StartAsync();
        await using var b = await TestServer.StartAsync();

        // An invite made with only a note; the shared Json options read the response into
        // ClusterInvite.
        var revoked = await (await a.Http.PostAsJsonAsync("/api/v1/cluster/invites", new { note = "revoke me" }))
            .Content.ReadFromJsonAsync<ClusterInvite>(EndpointProgramTests.Json);
        // Revoking answers 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await a.Http.DeleteAsync($"/api/v1/cluster/invites/{revoked!.InviteId}")).StatusCode);
        var refused = await JoinAsync(b, a, revoked.Token);
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Contains("revoked", refused.Body.GetProperty("error").GetString());
        // A refused join leaves both programs standalone; A has not become a master.
        Assert.Equal(ClusterRole.Standalone, Role(await StatusAsync(b)));
        Assert.Equal(ClusterRole.Standalone, Role(await StatusAsync(a)));

        var token = await InviteTokenAsync(a);
        Assert.Equal(HttpStatusCode.OK, (await JoinAsync(b, a, token)).Status);
        var invites = await a.Http.GetFromJsonAsync<ClusterInviteSummary[]>("/api/v1/cluster/invites", EndpointProgramTests.Json);
        // Only one invite is listed after the join, the fresh one, and it is marked used.
        Assert.True(Assert.Single(invites!).Used);
        // B leaves so that the next refusal comes from the used token and not from B already being
        // a member.
        await b.Http.PostAsync("/api/v1/cluster/leave", null);

        var reused = await JoinAsync(b, a, token);
        Assert.Equal(HttpStatusCode.BadRequest, reused.Status);
        Assert.Contains("already used", reused.Body.GetProperty("error").GetString());
        Assert.Equal(ClusterRole.Standalone, Role(await StatusAsync(b)));
    }

    [Fact]
    public async Task B_leaves_and_runs_standalone_again()
    {
        await using var a = await TestServer.StartAsync();
        await using var b = await TestServer.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await JoinAsync(b, a, await InviteTokenAsync(a))).Status);
        var bNode = NodeId(await StatusAsync(b));

        // The leave response is B's new cluster status.
        using var left = await b.Http.PostAsync("/api/v1/cluster/leave", null);
        var status = await left.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(ClusterRole.Standalone, Role(status));
        // A standalone node has a null clusterId and lists only itself as a member.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("clusterId").ValueKind);
        Assert.Equal(bNode, Assert.Single(status.GetProperty("members").EnumerateArray()).GetProperty("nodeId").GetString());
        // A learns of the leave asynchronously, so its member list is polled until B is gone.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await StatusAsync(a)).GetProperty("members").EnumerateArray().All(m => m.GetProperty("nodeId").GetString() != bNode)));

        // Standalone, B opens its own endpoints again, and still is standalone after a restart.
        var own = await EndpointProgramTests.PostAsync(b, new { providerType = "virtual-dmx", name = "Own", autoStart = true });
        // Unlike a member, a standalone B opens its own autoStart endpoint straight away.
        Assert.True(own.Body.GetProperty("isOpen").GetBoolean());
        await b.RestartAsync();
        Assert.Equal(ClusterRole.Standalone, Role(await StatusAsync(b)));
    }

    [Fact]
    public async Task Joins_without_acknowledgement_or_a_reachable_leader_and_forged_cluster_messages_are_refused()
    {
        await using var a = await TestServer.StartAsync();
        await using var b = await TestServer.StartAsync();
        var token = await InviteTokenAsync(a);
        // One P-256 key serves both the direct join attempts and the forged certificate below.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Without acknowledgeConfigReplacement the join is refused, and the error names the
        // missing field.
        var unacknowledged = await PostJsonAsync(b, "/api/v1/cluster/join",
            new { leaderHost = "127.0.0.1", leaderPort = a.Port, inviteToken = token, acknowledgeConfigReplacement = false });
        Assert.Equal(HttpStatusCode.BadRequest, unacknowledged.Status);
        Assert.Contains("acknowledgeConfigReplacement", unacknowledged.Body.GetProperty("error").GetString());
        // FreeTcpPort gives a port with no listener, so the leader cannot be reached.
        var unreachable = await PostJsonAsync(b, "/api/v1/cluster/join",
            new { leaderHost = "127.0.0.1", leaderPort = TestServer.FreeTcpPort(), inviteToken = token, acknowledgeConfigReplacement = true });
        Assert.Equal(HttpStatusCode.BadRequest, unreachable.Status);
        // A join attempt sent straight to A with protocol major version 2 is refused.
        var protocol2 = await PostJsonAsync(a, "/api/v1/cluster/join-attempts", new { inviteToken = token, nodeId = "n2",
            nodeName = "n2", nodePublicKeyPem = key.ExportSubjectPublicKeyInfoPem(), protocolMajor = 2, protocolMinor = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, protocol2.Status);
        Assert.Equal(ClusterRole.Standalone, Role(await StatusAsync(b)));
        // An expiry of zero makes the invite expired as soon as it is created.
        var expired = await (await a.Http.PostAsJsonAsync("/api/v1/cluster/invites", new { expiresIn = "00:00:00" }))
            .Content.ReadFromJsonAsync<ClusterInvite>(EndpointProgramTests.Json);
        Assert.Contains("expired", (await JoinAsync(b, a, expired!.Token)).Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await a.Http.DeleteAsync("/api/v1/cluster/invites/no-such-invite")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await a.Http.GetAsync("/api/v1/cluster/desired-state/no-such-node")).StatusCode);

        // The token was not used up by the refused attempts.
        Assert.Equal(HttpStatusCode.OK, (await JoinAsync(b, a, token)).Status);
        // A node that is already a member cannot join again, even with a new token.
        var again = await JoinAsync(b, a, await InviteTokenAsync(a));
        Assert.Equal(HttpStatusCode.BadRequest, again.Status);
        Assert.Contains("already in a cluster", again.Body.GetProperty("error").GetString());
        // Join attempts sent to a member are refused; only the leader accepts them.
        var toMember = await PostJsonAsync(b, "/api/v1/cluster/join-attempts", new { inviteToken = token, nodeId = "n3",
            nodeName = "n3", nodePublicKeyPem = key.ExportSubjectPublicKeyInfoPem(), protocolMajor = 1, protocolMinor = 0 });
        Assert.Contains("not the leader", toMember.Body.GetProperty("error").GetString());

        // A message whose certificate names the member but is signed by another authority is refused.
        var bNode = NodeId(await StatusAsync(b));
        // The certificate names B's node as CN but is self-signed, not issued by the cluster
        // authority.
        var request = new CertificateRequest($"CN={bNode}", key, HashAlgorithmName.SHA256);
        using var forged = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Plain HTTP gRPC straight to A's cluster listener, with no HTTP API auth involved.
        using var channel = GrpcChannel.ForAddress($"http://127.0.0.1:{a.GrpcPort}");
        // A "member-leave" claiming to come from B would make A drop B if it were trusted.
        var ack = await new ClusterComm.ClusterCommClient(channel).SendAsync(new ClusterEnvelope
        {
            FromNodeId = bNode, FromPort = b.GrpcPort, Topic = "member-leave",
            Payload = ByteString.Empty, CertificatePem = forged.ExportCertificatePem(),
        });
        Assert.False(ack.Ok);
        // The refusal had no effect: B is still in A's member list.
        Assert.Contains((await StatusAsync(a)).GetProperty("members").EnumerateArray(), m => m.GetProperty("nodeId").GetString() == bNode);
    }

    [Fact]
    public async Task A_member_follows_the_leader_across_its_restart_and_drops_an_endpoint_the_leader_deletes()
    {
        await using var a = await TestServer.StartAsync();
        await using var b = await TestServer.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await JoinAsync(b, a, await InviteTokenAsync(a))).Status);
        var posted = await EndpointProgramTests.PostAsync(a, new { providerType = "virtual-dmx", name = "On B", autoStart = true,
            assignedNodeId = NodeId(await StatusAsync(b)) });
        var id = posted.Body.GetProperty("id").GetString()!;
        Assert.True(await TestServer.WaitUntilAsync(() => IsOpenAsync(b, id)));

        // After a restart B still knows its leader and reopens the endpoint it was assigned.
        await b.RestartAsync();
        Assert.Equal(ClusterRole.Client, Role(await StatusAsync(b)));
        Assert.True(await TestServer.WaitUntilAsync(() => IsOpenAsync(b, id)));

        // Deleting on the leader propagates, and B drops the endpoint from its own API.
        Assert.Equal(HttpStatusCode.NoContent, (await a.Http.DeleteAsync($"/api/v1/endpoints/{id}")).StatusCode);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await b.Http.GetAsync($"/api/v1/endpoints/{id}")).StatusCode == HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task With_sign_in_required_on_the_leader_a_node_still_joins_and_its_cluster_messages_pass()
    {
        await using var a = await TestServer.StartAsync();
        await using var b = await TestServer.StartAsync();
        var token = await InviteTokenAsync(a);
        // The whole settings object is read, one key is changed, and the object is written back
        // with PUT.
        var settings = await a.Http.GetFromJsonAsync<Dictionary<string, JsonElement>>("/api/v1/settings");
        settings!["apiRequireAuth"] = JsonSerializer.SerializeToElement(true);
        Assert.Equal(HttpStatusCode.OK, (await a.Http.PutAsJsonAsync("/api/v1/settings", settings)).StatusCode);
        // The test client sends no credentials, so a 401 here proves sign-in is now enforced.
        Assert.Equal(HttpStatusCode.Unauthorized, (await a.Http.GetAsync("/api/v1/cluster")).StatusCode);

        // B's join still succeeds because the join and cluster traffic do not depend on the
        // sign-in the API now requires.
        Assert.Equal(HttpStatusCode.OK, (await JoinAsync(b, a, token)).Status);
        var bNode = NodeId(await StatusAsync(b));
        // B's hello reached A's gRPC listener: A knows where B is.
        var seen = Assert.Single(a.Get<IClusterService>().Members, m => m.NodeId == bNode);
        Assert.True(seen.IsHealthy);
        Assert.Equal("127.0.0.1", seen.Address);
    }

    /// <summary>
    /// Returns false rather than throwing on a non-success status, such as 404 before the endpoint
    /// exists, so it can be polled.
    /// </summary>
    private static async Task<bool> IsOpenAsync(TestServer server, string id)
    {
        using var response = await server.Http.GetAsync($"/api/v1/endpoints/{id}");
        return response.IsSuccessStatusCode && (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isOpen").GetBoolean();
    }

    /// <summary>
    /// An empty POST makes an invite with default settings; only its token is returned.
    /// </summary>
    private static async Task<string> InviteTokenAsync(TestServer leader)
    {
        using var response = await leader.Http.PostAsync("/api/v1/cluster/invites", null);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    /// <summary>
    /// Posts to the joiner, always with acknowledgeConfigReplacement set, pointing at the leader's
    /// HTTP port on 127.0.0.1.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> JoinAsync(TestServer joiner, TestServer leader, string token) =>
        PostJsonAsync(joiner, "/api/v1/cluster/join",
            new { leaderHost = "127.0.0.1", leaderPort = leader.Port, inviteToken = token, acknowledgeConfigReplacement = true });

    /// <summary>
    /// Reads the body as JSON whatever the status, so error responses must carry a JSON body with
    /// an "error" field.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> PostJsonAsync(TestServer server, string path, object body)
    {
        using var response = await server.Http.PostAsJsonAsync(path, body);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    private static Task<JsonElement> StatusAsync(TestServer server) =>
        server.Http.GetFromJsonAsync<JsonElement>("/api/v1/cluster");

    private static string NodeId(JsonElement status) => status.GetProperty("thisNode").GetProperty("nodeId").GetString()!;

    /// <summary>
    /// Role is read with the same Json options the program uses, so it matches how the program
    /// writes its enum.
    /// </summary>
    private static ClusterRole Role(JsonElement status) =>
        status.GetProperty("role").Deserialize<ClusterRole>(EndpointProgramTests.Json);
}
