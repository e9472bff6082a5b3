/*
 * Keeps guest invites to intercom channels in a repository and lets a guest join a channel through
 * one. Create and update first confirm the channel exists in IntercomService, and they normalize
 * AuthMode before saving. The list is ordered oldest first by CreatedAt. Joining is gated by the
 * invite's AuthMode: name mode needs a display name, password and sso modes are refused, and any
 * other mode joins with no user name and forceGuest set.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Intercom;
using TelreLia.Core.Storage;
using TelreLia.Io.Intercom;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/intercom/invites</c>: guest invitations to intercom channels kept by
/// this venue (not the cloud's invites), and a guest's join through one.
/// </summary>
public static class IntercomInviteVenueEndpoints
{
    /// <summary>
    /// On PUT a null field leaves the stored value untouched; on POST a missing ChannelId is
    /// rejected.
    /// </summary>
    public sealed record InviteRequest(string? ChannelId, string? AuthMode);

    public sealed record InviteJoinRequest(string? DisplayName, string? Identity, bool ListenOnly = false);

    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/intercom/invites");

        // Invites are read in full and sorted in memory by CreatedAt, oldest first.
        group.MapGet("", async (IRepository<IntercomGuestInvite> invites) =>
            Results.Ok((await invites.GetAllAsync()).OrderBy(i => i.CreatedAt).ToList()));

        group.MapGet("/{id}", async (string id, IRepository<IntercomGuestInvite> invites) =>
            await invites.GetAsync(id) is { } invite ? Results.Ok(invite) : Results.NotFound());

        group.MapPost("", async (InviteRequest request, IRepository<IntercomGuestInvite> invites, IntercomService intercom) =>
        {
            // A blank ChannelId is rejected before any lookup, and it gets the same 400 as an
            // unknown channel.
            if (string.IsNullOrWhiteSpace(request.ChannelId) || await intercom.GetChannelAsync(request.ChannelId) is null)
                return Results.BadRequest(new { error = "Channel not found" });
            var invite = new IntercomGuestInvite
            {
                ChannelId = request.ChannelId,
                AuthMode = IntercomInviteAuthModes.Normalize(request.AuthMode),
            };
            await invites.SaveAsync(invite);
            return Results.Created($"/api/v1/intercom/invites/{invite.Id}", invite);
        });

        group.MapPut("/{id}", async (string id, InviteRequest request, IRepository<IntercomGuestInvite> invites,
            IntercomService intercom) =>
        {
            var invite = await invites.GetAsync(id);
            if (invite is null) return Results.NotFound();
            // Only a non-null ChannelId is checked and applied, so a body holding just an AuthMode
            // keeps the invite's channel.
            if (request.ChannelId is not null)
            {
                if (await intercom.GetChannelAsync(request.ChannelId) is null)
                    return Results.BadRequest(new { error = "Channel not found" });
                invite.ChannelId = request.ChannelId;
            }
            if (request.AuthMode is not null)
                invite.AuthMode = IntercomInviteAuthModes.Normalize(request.AuthMode);
            await invites.SaveAsync(invite);
            return Results.Ok(invite);
        });

        group.MapDelete("/{id}", async (string id, IRepository<IntercomGuestInvite> invites) =>
        {
            // The existence check comes first so an unknown ID answers 404 instead of passing an
            // unknown ID to DeleteAsync.
            if (!await invites.ExistsAsync(id)) return Results.NotFound();
            await invites.DeleteAsync(id);
            return Results.NoContent();
        });

        // The guest joins the invite's channel as a guest, whatever the channel's sign-in policy.
        group.MapPost("/{id}/join", async (string id, InviteJoinRequest request, HttpContext http,
            IRepository<IntercomGuestInvite> invites, IntercomService intercom, CancellationToken ct) =>
        {
            var invite = await invites.GetAsync(id);
            if (invite is null) return Results.NotFound();
            // Any case that matches nothing falls through to the join: name mode with a name
            // given, and every other mode.
            switch (invite.AuthMode)
            {
                case IntercomInviteAuthModes.Name when string.IsNullOrWhiteSpace(request.DisplayName):
                    return Results.BadRequest(new { error = "This invite needs your name" });
                case IntercomInviteAuthModes.Password or IntercomInviteAuthModes.Sso:
                    return Results.BadRequest(new { error = $"This invite needs {invite.AuthMode} sign-in, which venue invites do not hold" });
            }
            // No user name or role is passed, and forceGuest is set, so the join goes ahead as a
            // guest of the invite's channel.
            var (result, error, status) = await intercom.JoinChannelAsync(invite.ChannelId, null, request.DisplayName,
                request.Identity, http.Request.Host.ToString(), request.ListenOnly, forceGuest: true, ct: ct);
            return result is not null ? Results.Ok(result) : Results.Json(new { error }, statusCode: status);
        });
    }
}
