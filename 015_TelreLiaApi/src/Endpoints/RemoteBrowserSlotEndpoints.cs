/*
 * Exposes remote browser slots over HTTP: ordinary CRUD on stored slot definitions plus the
 * occupancy calls that a browser makes after joining. Every handler delegates to
 * RemoteBrowserSlotService. A null or false result becomes 404, while join and feeds return a
 * result object that carries its own status code and error. Occupancy calls identify the caller by
 * an occupant id from the body or the query, and a missing id is sent as an empty string. The
 * occupy route is mapped on the app, outside the group, at /remote/{id}/occupy.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Intercom;
using TelreLia.Io.Intercom;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/remote-browser-slots</c>: slot CRUD, duplicate, live status, kick, and
/// the occupant's heartbeat, leave and feeds; plus <c>POST /remote/{id}/occupy</c>, where a
/// browser occupies a slot.
/// </summary>
public static class RemoteBrowserSlotEndpoints
{
    /// <summary>
    /// Null mute flags are passed to HeartbeatAsync as null rather than as false.
    /// </summary>
    public sealed record HeartbeatRequest(string? OccupantId, bool? CameraMuted, bool? MicrophoneMuted);

    public sealed record LeaveRequest(string? OccupantId);

    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/remote-browser-slots");

        group.MapGet("", async (RemoteBrowserSlotService slots) => Results.Ok(await slots.ListAsync()));

        // The literal "/status" route outranks "/{id}", so this list is never mistaken for a slot
        // whose id is "status".
        group.MapGet("/status", async (RemoteBrowserSlotService slots, CancellationToken ct) =>
            Results.Ok(await slots.ListStatusAsync(ct)));

        group.MapGet("/{id}", async (string id, RemoteBrowserSlotService slots) =>
            await slots.GetAsync(id) is { } slot ? Results.Ok(slot) : Results.NotFound());

        group.MapPost("", async (RemoteBrowserSlot slot, RemoteBrowserSlotService slots) =>
        {
            // The client's id is discarded before saving, and the Location header is built from
            // the id on the returned slot, so the new slot's id comes from UpsertAsync.
            slot.Id = "";
            var saved = await slots.UpsertAsync(slot);
            return Results.Created($"/api/v1/remote-browser-slots/{saved.Id}", saved);
        });

        group.MapPut("/{id}", async (string id, RemoteBrowserSlot slot, RemoteBrowserSlotService slots) =>
        {
            var existing = await slots.GetAsync(id);
            if (existing is null) return Results.NotFound();
            // The route id wins over any id in the body. CreatedAt is copied from the stored slot,
            // so an update cannot change it; every other field comes from the body.
            slot.Id = id;
            slot.CreatedAt = existing.CreatedAt;
            return Results.Ok(await slots.UpsertAsync(slot));
        });

        group.MapDelete("/{id}", async (string id, RemoteBrowserSlotService slots) =>
            await slots.DeleteAsync(id) ? Results.NoContent() : Results.NotFound());

        group.MapPost("/{id}/duplicate", async (string id, RemoteBrowserSlotService slots) =>
            await slots.DuplicateAsync(id) is { } copy
                ? Results.Created($"/api/v1/remote-browser-slots/{copy.Id}", copy)
                : Results.NotFound());

        group.MapGet("/{id}/status", async (string id, RemoteBrowserSlotService slots, CancellationToken ct) =>
            await slots.GetStatusAsync(id, ct) is { } status ? Results.Ok(status) : Results.NotFound());

        group.MapPost("/{id}/kick", async (string id, RemoteBrowserSlotService slots, CancellationToken ct) =>
            await slots.KickAsync(id, ct) is { } status ? Results.Ok(status) : Results.NotFound());

        // Every false result from HeartbeatAsync is reported as 404 with this one message,
        // whatever the cause inside the service.
        group.MapPost("/{id}/heartbeat", async (string id, HeartbeatRequest request, RemoteBrowserSlotService slots) =>
            await slots.HeartbeatAsync(id, request.OccupantId ?? "", request.CameraMuted, request.MicrophoneMuted)
                ? Results.NoContent()
                : Results.NotFound(new { error = "You do not hold this remote slot" }));

        group.MapPost("/{id}/leave", async (string id, LeaveRequest request, RemoteBrowserSlotService slots,
            CancellationToken ct) =>
        {
            // LeaveAsync returns nothing, so existence is checked first. An unknown slot gives
            // 404, and a known slot gives 204 whatever occupant id was sent.
            if (await slots.GetAsync(id) is null) return Results.NotFound();
            await slots.LeaveAsync(id, request.OccupantId ?? "", ct);
            return Results.NoContent();
        });

        group.MapGet("/{id}/feeds", async (string id, string? occupantId, HttpContext http,
            RemoteBrowserSlotService slots, CancellationToken ct) =>
        {
            // The Host header value, including any port, is passed to the service along with the
            // occupant id. On failure the error is returned as JSON with the status code the
            // service chose.
            var result = await slots.GetOccupantFeedsAsync(id, occupantId ?? "", http.Request.Host.ToString(), ct);
            return result.IsOk ? Results.Ok(result.Feeds) : Results.Json(new { error = result.Error }, statusCode: result.StatusCode);
        });

        app.MapPost("/remote/{id}/occupy", async (string id, RemoteBrowserJoinRequest request, HttpContext http,
            RemoteBrowserSlotService slots, CancellationToken ct) =>
        {
            // JoinAsync also gets the host that the browser used. A failed join returns holderName
            // next to the error, with the service's status code.
            var result = await slots.JoinAsync(id, request, http.Request.Host.ToString(), ct);
            return result.IsOk
                ? Results.Ok(result.Payload)
                : Results.Json(new { error = result.Error, holderName = result.HolderName }, statusCode: result.StatusCode);
        });
    }
}
