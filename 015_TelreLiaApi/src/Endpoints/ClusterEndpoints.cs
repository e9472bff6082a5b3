/*
 * Maps the cluster HTTP API onto IClusterService, which holds all cluster state, so each handler
 * only turns the service's result into a status code. The join-attempt route is registered on the
 * bare group. Every other route sits on an empty-prefix subgroup whose super-admin filter runs
 * before its handler. Status builds the shared snapshot that both the GET route and the leave
 * route return.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Core.Cluster;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// The cluster: this node's membership and members, invites, joining and leaving, and the
/// desired state per node. <c>POST /join-attempts</c> is the leader's side of another node's
/// join and needs no user; the other routes are admin routes.
/// </summary>
public static class ClusterEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/cluster");

        // Registered on the outer group rather than the filtered subgroup, so the super-admin
        // filter does not run for it. A rejected attempt returns the same accept object, with 400
        // instead of 200.
        group.MapPost("/join-attempts", async (ClusterJoinAttempt attempt, IClusterService cluster, CancellationToken ct) =>
        {
            var accept = await cluster.AcceptJoinAsync(attempt, ct);
            return accept.Success ? Results.Ok(accept) : Results.BadRequest(accept);
        });

        // The empty prefix keeps the group's paths unchanged, so the only difference from the
        // outer group is the filter.
        var admin = group.MapGroup("").AddEndpointFilter(ShowAuthMiddleware.RequireSuperAdmin);

        admin.MapGet("", (IClusterService cluster) => Results.Ok(Status(cluster)));

        // A missing body binds as null, so both expiry and note reach the service as null. The
        // Accepts call with true marks the body optional.
        admin.MapPost("/invites", async (ClusterInviteRequest? body, IClusterService cluster, CancellationToken ct) =>
            Results.Ok(await cluster.CreateInviteAsync(body?.ExpiresIn, body?.Note, ct)))
            .Accepts<ClusterInviteRequest>(true, "application/json", SfxEndpoints.AnyContentType);

        admin.MapGet("/invites", async (IClusterService cluster, CancellationToken ct) =>
            Results.Ok(await cluster.ListInvitesAsync(ct)));

        // The service's boolean picks the status: true gives 204 and false gives 404.
        admin.MapDelete("/invites/{id}", async (string id, IClusterService cluster, CancellationToken ct) =>
            await cluster.RevokeInviteAsync(id, ct) ? Results.NoContent() : Results.NotFound());

        admin.MapPost("/join", async (ClusterJoinRequest request, IClusterService cluster, CancellationToken ct) =>
        {
            var result = await cluster.JoinAsync(request, ct);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        // Status is read only after LeaveAsync completes, so the response shows the node's state
        // after leaving.
        admin.MapPost("/leave", async (IClusterService cluster, CancellationToken ct) =>
        {
            await cluster.LeaveAsync(ct);
            return Results.Ok(Status(cluster));
        });

        // A null slice for the node id gives 404.
        admin.MapGet("/desired-state/{nodeId}", (string nodeId, IClusterService cluster) =>
            cluster.GetDesiredStateForNode(nodeId) is { } slice ? Results.Ok(slice) : Results.NotFound());
    }

    /// <summary>
    /// Built fresh on each call, so every field, including the hash from GetDesiredStateHash,
    /// reflects the service at request time.
    /// </summary>
    private static object Status(IClusterService cluster) => new
    {
        role = cluster.Role,
        clusterId = cluster.ClusterId,
        isLeader = cluster.IsLeader,
        thisNode = cluster.ThisNode,
        leaderNodeId = cluster.LeaderNodeId,
        leaderUrl = cluster.LeaderUrl,
        members = cluster.Members,
        desiredStateHash = cluster.GetDesiredStateHash(),
    };
}
