/*
 * Maps the WebRTC media routes. The source list joins the contributor's sources with
 * remote-browser slots shown as sources. The contributor recipe can be read and saved, contribute
 * sessions and test sources can be started and stopped, and mixes are kept in an IRepository. Mix
 * routes refuse to create or delete ids that WebRtcMixIds marks as protected. New mix ids always
 * get the custom prefix.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Intercom;
using TelreLia.Core.Storage;
using TelreLia.Io.Intercom;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/webrtc</c>: the WebRTC sources (remote-browser slots included), the
/// contributor recipe, contribute sessions, test sources and mixes.
/// </summary>
public static class WebRtcMediaEndpoints
{
    public sealed record TestSourceRequest(string? Kind, string? Name);

    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/webrtc");

        group.MapGet("/sources", async (WebRtcContributorService contributor, RemoteBrowserSlotService slots,
            CancellationToken ct) =>
        {
            var sources = await contributor.ListSourcesAsync(ct);
            // ListAsSources also receives the contributor's list. Slot entries follow the
            // contributor entries in the combined result.
            return Results.Ok(sources.Concat(slots.ListAsSources(await slots.ListAsync(), sources)).ToList());
        });

        group.MapGet("/recipe", async (WebRtcContributorService contributor) =>
            Results.Ok(await contributor.GetRecipeAsync()));

        group.MapPut("/recipe", async (WebRtcContributorRecipe recipe, WebRtcContributorService contributor) =>
            Results.Ok(await contributor.SaveRecipeAsync(recipe)));

        // ── Contribute sessions ──────────────────────────────
        group.MapGet("/contribute/sessions", (WebRtcContributorService contributor) => Results.Ok(contributor.Sessions));

        group.MapGet("/contribute/sessions/{id}", (string id, WebRtcContributorService contributor) =>
            contributor.GetSession(id) is { } session ? Results.Ok(session) : Results.NotFound());

        group.MapPost("/contribute/sessions", async (StartContributeRequest request, HttpContext http,
            WebRtcContributorService contributor, CancellationToken ct) =>
            Results.Ok(await contributor.StartSessionAsync(request, http.Request.Host.ToString(), ct)));

        // A plain delete keeps the session through the reconnect grace; ?now=true ends it at once.
        group.MapDelete("/contribute/sessions/{id}", async (string id, bool? now, WebRtcContributorService contributor,
            CancellationToken ct) =>
        {
            if (contributor.GetSession(id) is null) return Results.NotFound();
            // With now=true the route waits for the stop to finish. Otherwise the graceful stop
            // runs in the background with CancellationToken.None, so the end of this request does
            // not cancel it, and the 204 is sent before that stop finishes.
            if (now == true)
                await contributor.StopSessionNowAsync(id, ct);
            else
                _ = contributor.StopSessionAsync(id, CancellationToken.None);
            return Results.NoContent();
        });

        // ── Test sources ─────────────────────────────────────
        group.MapPost("/test-sources", async (TestSourceRequest request, WebRtcContributorService contributor,
            CancellationToken ct) =>
            Results.Ok(await contributor.StartTestSourceAsync(request.Kind ?? "video", request.Name, ct)));

        group.MapDelete("/test-sources/{id}", async (string id, WebRtcContributorService contributor, CancellationToken ct) =>
        {
            // There is no existence check, so an unknown id still answers 204 unless
            // StopTestSourceAsync throws.
            await contributor.StopTestSourceAsync(id, ct);
            return Results.NoContent();
        });

        // ── Mixes ────────────────────────────────────────────
        group.MapGet("/mixes", async (IRepository<WebRtcMix> mixes) => Results.Ok(await mixes.GetAllAsync()));

        group.MapGet("/mixes/{id}", async (string id, IRepository<WebRtcMix> mixes) =>
            await mixes.GetAsync(id) is { } mix ? Results.Ok(mix) : Results.NotFound());

        group.MapPost("/mixes", async (WebRtcMix mix, IRepository<WebRtcMix> mixes) =>
        {
            // Derived mixes are the system's: a new mix is always an authored (custom) one.
            if (WebRtcMixIds.IsProtected(mix.Id))
                return Results.BadRequest(new { error = $"Mix id '{mix.Id}' belongs to a derived mix" });
            // The protected check above runs on the id as sent; prefixing happens after it. An id
            // like "stage" becomes WebRtcMixIds.Custom("stage"), a blank id also goes through
            // Custom, and an id already carrying the prefix stays as it is.
            if (string.IsNullOrWhiteSpace(mix.Id) || !mix.Id.StartsWith(WebRtcMixIds.CustomPrefix, StringComparison.Ordinal))
                mix.Id = WebRtcMixIds.Custom(mix.Id);
            // The duplicate check runs on the prefixed id, so "x" collides with an existing mix
            // stored under the custom form of "x".
            if (await mixes.ExistsAsync(mix.Id))
                return Results.BadRequest(new { error = $"Mix '{mix.Id}' already exists" });
            mix.UpdatedAt = DateTime.UtcNow;
            await mixes.SaveAsync(mix);
            // The id is escaped so it stays one path segment in the Location header.
            return Results.Created($"/api/v1/webrtc/mixes/{Uri.EscapeDataString(mix.Id)}", mix);
        });

        group.MapPut("/mixes/{id}", async (string id, WebRtcMix mix, IRepository<WebRtcMix> mixes) =>
        {
            if (!await mixes.ExistsAsync(id)) return Results.NotFound();
            // The route id replaces the body's id. This route does not check IsProtected, so
            // derived mixes can be overwritten here.
            mix.Id = id;
            mix.UpdatedAt = DateTime.UtcNow;
            await mixes.SaveAsync(mix);
            return Results.Ok(mix);
        });

        group.MapDelete("/mixes/{id}", async (string id, IRepository<WebRtcMix> mixes) =>
        {
            if (!await mixes.ExistsAsync(id)) return Results.NotFound();
            // Existence is checked first, so an unknown id answers 404 even when it has a
            // protected form.
            if (WebRtcMixIds.IsProtected(id))
                return Results.BadRequest(new { error = $"Mix '{id}' is derived and cannot be deleted" });
            await mixes.DeleteAsync(id);
            return Results.NoContent();
        });
    }
}
