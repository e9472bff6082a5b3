/*
 * Maps the intercom HTTP API onto one route group. Each handler is a thin shell: it turns a
 * request record into an IntercomService or AssistantRoomService call, then turns the result into
 * a status code. The request records have nullable fields so one record can serve both create and
 * update. On create, the handlers fill missing fields with defaults through `??`; on update, the
 * nulls pass through to the service unchanged. A null or false from the service becomes 404, a
 * returned error becomes 400 or whatever status the service supplies, and the join handlers read
 * the caller from ShowAuthMiddleware so the service receives the user name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Core.Intercom;
using TelreLia.Io.Intercom;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/intercom</c>: the media server's status and settings, channels (their
/// security, joins, participants, LLM bindings and source members), routes and assistant rooms.
/// </summary>
public static class IntercomEndpoints
{
    /// <summary>
    /// Every field is nullable. POST turns a missing Name into "", Quality into "voice" and
    /// AllowVideo into false; PUT forwards nulls as they are. SortOrder is read only by PUT,
    /// because creation takes no order.
    /// </summary>
    public sealed record ChannelRequest(string? Name, string? Quality, string? Color, string? Description,
        int? SortOrder, bool? AllowVideo);

    /// <summary>
    /// RequireAuth is a required boolean, while a missing AllowedRoles list is sent to the service
    /// as an empty list.
    /// </summary>
    public sealed record SecurityRequest(bool RequireAuth, List<string>? AllowedRoles);

    /// <summary>
    /// Shared by the channel join and the assistant join. Only the channel join reads ListenOnly;
    /// the assistant join never passes it on.
    /// </summary>
    public sealed record JoinRequest(string? DisplayName, string? Identity, bool ListenOnly = false);

    /// <summary>
    /// Muted defaults to true, so posting an empty JSON object mutes the participant.
    /// </summary>
    public sealed record MuteRequest(bool Muted = true);

    /// <summary>
    /// EndpointId is read only when a binding is added; the PUT handler has no parameter for it, so
    /// an existing binding cannot be moved to another endpoint through this API.
    /// </summary>
    public sealed record LlmBindingRequest(string? EndpointId, string? ParticipantName, bool? Hidden,
        bool? OutputToChannelOnly, string? ListenMode, bool? Enabled, bool? Interruptible,
        int? InterruptionMinSpeechMs, double? InterruptionSensitivity, double? ResponseGain);

    /// <summary>
    /// SourceId is read only on add. Updates can change the audio and video flags, the volume and
    /// Enabled, but not which source the member points at.
    /// </summary>
    public sealed record SourceMemberRequest(string? SourceId, bool? IncludeAudio, bool? IncludeVideo,
        float? DefaultVolume, bool? Enabled);

    /// <summary>
    /// POST reads every field, but PUT passes only Enabled and Gain on, so a route's channel,
    /// direction and IO cannot be changed after creation.
    /// </summary>
    public sealed record RouteRequest(string? ChannelId, string? Direction, string? IoId, string? Name,
        float? Gain, bool? Enabled);

    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/intercom");

        group.MapGet("/status", (IntercomService intercom) => Results.Ok(intercom.GetStatusSnapshot()));

        group.MapGet("/settings", (IntercomService intercom) => Results.Ok(intercom.Settings));

        // On success the response is the service's Settings as they stand after the update, not
        // the request body echoed back. A rejected update answers 400 with the service's error
        // text.
        group.MapPut("/settings", async (IntercomSettings settings, IntercomService intercom, CancellationToken ct) =>
        {
            var (ok, error) = await intercom.UpdateSettingsAsync(settings, ct);
            return ok ? Results.Ok(intercom.Settings) : Results.BadRequest(new { error });
        });

        // ── Channels ─────────────────────────────────────────
        group.MapGet("/channels", async (IntercomService intercom) => Results.Ok(await intercom.GetChannelsAsync()));

        // The pattern `is { } channel` turns a null lookup into a bare 404.
        group.MapGet("/channels/{id}", async (string id, IntercomService intercom) =>
            await intercom.GetChannelAsync(id) is { } channel ? Results.Ok(channel) : Results.NotFound());

        group.MapPost("/channels", async (ChannelRequest request, IntercomService intercom) =>
        {
            // Missing fields become an empty name, "voice" quality and no video. No validation
            // happens here, and the handler always answers 201 with a Location built from the Id
            // the service assigned.
            var channel = await intercom.CreateChannelAsync(request.Name ?? "", request.Quality ?? "voice",
                request.Color, request.Description, request.AllowVideo ?? false);
            return Results.Created($"/api/v1/intercom/channels/{channel.Id}", channel);
        });

        group.MapPut("/channels/{id}", async (string id, ChannelRequest request, IntercomService intercom) =>
            await intercom.UpdateChannelAsync(id, request.Name, request.Quality, request.Color, request.Description,
                request.SortOrder, request.AllowVideo) is { } channel
                ? Results.Ok(channel)
                : Results.NotFound());

        group.MapDelete("/channels/{id}", async (string id, IntercomService intercom) =>
            await intercom.DeleteChannelAsync(id) ? Results.NoContent() : Results.NotFound());

        // A missing roles list becomes an empty one, so the RequireAuth flag is always applied
        // together with an explicit role list.
        group.MapPut("/channels/{id}/security", async (string id, SecurityRequest request, IntercomService intercom) =>
            await intercom.UpdateChannelSecurityAsync(id, request.RequireAuth, request.AllowedRoles ?? []) is { } channel
                ? Results.Ok(channel)
                : Results.NotFound());

        group.MapPost("/channels/{id}/join", async (string id, JoinRequest request, HttpContext http,
            IntercomService intercom, CancellationToken ct) =>
        {
            // The signed-in caller's Username and Role are taken from the middleware's per-request
            // context.
            var caller = ShowAuthMiddleware.ContextFor(http);
            // The caller's identity, the requested display name and identity, and the request's
            // Host value (including any port) all go to the service. The service returns either a
            // result or an error with its own status code.
            var (result, error, status) = await intercom.JoinChannelAsync(id, caller.Username, request.DisplayName,
                request.Identity, http.Request.Host.ToString(), request.ListenOnly, caller.Role, ct: ct);
            // A failed join answers with whatever status the service chose, wrapped as JSON with
            // the error text.
            return result is not null ? Results.Ok(result) : Results.Json(new { error }, statusCode: status);
        });

        group.MapGet("/channels/{id}/participants", async (string id, IntercomService intercom, CancellationToken ct) =>
        {
            // The channel is checked first so an unknown channel gives a bare 404, unlike an
            // unknown participant in the routes below, which gets a 404 with an error body.
            if (await intercom.GetChannelAsync(id) is null) return Results.NotFound();
            return Results.Ok(await intercom.GetParticipantsAsync(id, ct));
        });

        group.MapPost("/channels/{id}/participants/{identity}/mute", async (string id, string identity,
            MuteRequest request, IntercomService intercom, CancellationToken ct) =>
        {
            if (await intercom.GetChannelAsync(id) is null) return Results.NotFound();
            // The response echoes the identity and the requested mute state, not a state read back
            // from the media server.
            return await intercom.MuteParticipantAsync(id, identity, request.Muted, ct)
                ? Results.Ok(new { identity, muted = request.Muted })
                : Results.NotFound(new { error = $"Participant '{identity}' not found" });
        });

        // Kicking follows the same order as muting: first the channel lookup, then the service
        // call, with false meaning the participant was not found.
        group.MapPost("/channels/{id}/participants/{identity}/kick", async (string id, string identity,
            IntercomService intercom, CancellationToken ct) =>
        {
            if (await intercom.GetChannelAsync(id) is null) return Results.NotFound();
            return await intercom.KickParticipantAsync(id, identity, ct)
                ? Results.NoContent()
                : Results.NotFound(new { error = $"Participant '{identity}' not found" });
        });

        // ── LLM bindings ─────────────────────────────────────
        group.MapPost("/channels/{id}/llm-bindings", async (string id, LlmBindingRequest request, IntercomService intercom) =>
        {
            // Missing fields default to a visible binding that outputs only to the channel,
            // listens in Open mode and is enabled. The interruption and gain fields stay null, so
            // the service applies its own values for them.
            var (binding, error) = await intercom.AddLlmBindingAsync(id, request.EndpointId ?? "",
                request.ParticipantName ?? "", request.Hidden ?? false, request.OutputToChannelOnly ?? true,
                request.ListenMode ?? LlmListenModes.Open, request.Enabled ?? true, request.Interruptible,
                request.InterruptionMinSpeechMs, request.InterruptionSensitivity, request.ResponseGain);
            if (binding is not null) return Results.Ok(binding);
            // The add call returns only an error string, so the channel is looked up afterwards to
            // tell an unknown channel (404) from a rejected binding (400).
            return await intercom.GetChannelAsync(id) is null ? Results.NotFound() : Results.BadRequest(new { error });
        });

        group.MapPut("/channels/{id}/llm-bindings/{bindingId}", async (string id, string bindingId,
            LlmBindingRequest request, IntercomService intercom) =>
            await intercom.UpdateLlmBindingAsync(id, bindingId, request.ParticipantName, request.Hidden,
                request.OutputToChannelOnly, request.ListenMode, request.Enabled, request.Interruptible,
                request.InterruptionMinSpeechMs, request.InterruptionSensitivity, request.ResponseGain) is { } binding
                ? Results.Ok(binding)
                : Results.NotFound());

        group.MapDelete("/channels/{id}/llm-bindings/{bindingId}", async (string id, string bindingId, IntercomService intercom) =>
            await intercom.RemoveLlmBindingAsync(id, bindingId) ? Results.NoContent() : Results.NotFound());

        // ── Source members ───────────────────────────────────
        group.MapPost("/channels/{id}/source-members", async (string id, SourceMemberRequest request, IntercomService intercom) =>
        {
            // Missing fields default to audio on, video off, volume 1 and enabled. A failure is
            // then split into 404 or 400 by the same channel lookup as for bindings.
            var (member, error) = await intercom.AddSourceMemberAsync(id, request.SourceId ?? "",
                request.IncludeAudio ?? true, request.IncludeVideo ?? false, request.DefaultVolume ?? 1f,
                request.Enabled ?? true);
            if (member is not null) return Results.Ok(member);
            return await intercom.GetChannelAsync(id) is null ? Results.NotFound() : Results.BadRequest(new { error });
        });

        group.MapPut("/channels/{id}/source-members/{memberId}", async (string id, string memberId,
            SourceMemberRequest request, IntercomService intercom) =>
            await intercom.UpdateSourceMemberAsync(id, memberId, request.IncludeAudio, request.IncludeVideo,
                request.DefaultVolume, request.Enabled) is { } member
                ? Results.Ok(member)
                : Results.NotFound());

        group.MapDelete("/channels/{id}/source-members/{memberId}", async (string id, string memberId, IntercomService intercom) =>
            await intercom.RemoveSourceMemberAsync(id, memberId) ? Results.NoContent() : Results.NotFound());

        // ── Routes ───────────────────────────────────────────
        group.MapGet("/routes", async (IntercomService intercom) => Results.Ok(await intercom.GetRoutesAsync()));

        group.MapGet("/routes/{id}", async (string id, IntercomService intercom) =>
            await intercom.GetRouteAsync(id) is { } route ? Results.Ok(route) : Results.NotFound());

        group.MapPost("/routes", async (RouteRequest request, IntercomService intercom) =>
        {
            // Missing channel, direction or IO become empty strings. Every failure, including an
            // unknown channel, answers 400 here, unlike bindings and source members, which answer
            // 404 for an unknown channel.
            var (route, error) = await intercom.CreateRouteAsync(request.ChannelId ?? "", request.Direction ?? "",
                request.IoId ?? "", request.Name, request.Gain ?? 1f, request.Enabled ?? true);
            return route is not null
                ? Results.Created($"/api/v1/intercom/routes/{route.Id}", route)
                : Results.BadRequest(new { error });
        });

        group.MapPut("/routes/{id}", async (string id, RouteRequest request, IntercomService intercom) =>
            await intercom.SetRouteAsync(id, request.Enabled, request.Gain) is { } route
                ? Results.Ok(route)
                : Results.NotFound());

        group.MapDelete("/routes/{id}", async (string id, IntercomService intercom) =>
            await intercom.DeleteRouteAsync(id) ? Results.NoContent() : Results.NotFound());

        // ── Assistant rooms ──────────────────────────────────
        group.MapPost("/assistant/{endpointId}/join", (string endpointId, JoinRequest request, HttpContext http,
            AssistantRoomService assistants) =>
        {
            var caller = ShowAuthMiddleware.ContextFor(http);
            // The assistant join is synchronous. It receives neither ListenOnly, the caller's role
            // nor a cancellation token, only the user name, the requested names and the host.
            var (result, error, status) = assistants.Join(endpointId, caller.Username, request.DisplayName,
                request.Identity, http.Request.Host.ToString());
            return result is not null ? Results.Ok(result) : Results.Json(new { error }, statusCode: status);
        });
    }
}
