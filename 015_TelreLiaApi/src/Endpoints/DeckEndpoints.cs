/*
 * Serves deck routes through three collaborators: DeckStore for persistence, DeckNavigationService
 * for per-surface page state, and IDeckSurfaceHost for views, navigation and control triggers.
 * Create and update pass the deck through Plain before saving, so action args are stored as plain
 * values. Delete also tells the navigation service to forget the deck. Each per-deck surface route
 * checks that the deck exists first and returns 404 otherwise.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Core.Decks;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/decks</c>: deck CRUD, the surfaces viewing a deck (view, navigate,
/// trigger) and the dynamic page providers.
/// </summary>
public static class DeckEndpoints
{
    /// <summary>Body of <c>navigate</c>: the page id or name.</summary>
    public sealed record NavigateRequest(string? Page);

    /// <summary>Body of <c>trigger</c>: the control's place, the event (default "down") and rotary steps.</summary>
    public sealed record TriggerRequest(int Row, int Col, string? Event, double? Steps);

    public static void Map(WebApplication app)
    {
        var decks = app.MapGroup("/api/v1/decks");

        // Sorted ascending by Order, and newest first among equal orders; for example, of two
        // decks with Order 0, the one created later is listed first.
        decks.MapGet("", async (DeckStore store) =>
            Results.Ok((await store.GetAllAsync())
                .OrderBy(d => d.Order).ThenByDescending(d => d.CreatedAt).ToList()));

        // Providers are queried one after another, each awaiting its page list before the next
        // starts.
        decks.MapGet("/providers", async (DeckDynamicPageService pages, CancellationToken ct) =>
        {
            var list = new List<object>();
            foreach (var provider in pages.Providers)
                list.Add(new { id = provider.Id, label = provider.Label, pages = await provider.ListPagesAsync(ct) });
            return Results.Ok(list);
        });

        decks.MapGet("/{id}", async (string id, DeckStore store) =>
            await store.GetAsync(id) is { } deck ? Results.Ok(deck) : Results.NotFound());

        decks.MapPost("", async (ActionDeck deck, DeckStore store) =>
        {
            // The Location header uses the Id of the deck the store returns.
            var saved = await store.SaveAsync(Plain(deck));
            return Results.Created($"/api/v1/decks/{saved.Id}", saved);
        });

        decks.MapPut("/{id}", async (string id, ActionDeck deck, DeckStore store) =>
        {
            // The existence check means PUT never creates a deck, and the route id overwrites
            // whatever id the body carried.
            if (await store.GetAsync(id) is null) return Results.NotFound();
            deck.Id = id;
            return Results.Ok(await store.SaveAsync(Plain(deck)));
        });

        decks.MapDelete("/{id}", async (string id, DeckStore store, DeckNavigationService navigation) =>
        {
            // Navigation state is dropped only after the store confirms the delete.
            if (!await store.DeleteAsync(id)) return Results.NotFound();
            navigation.ForgetDeck(id);
            return Results.NoContent();
        });

        decks.MapGet("/{id}/surfaces", async (string id, DeckStore store, DeckNavigationService navigation) =>
        {
            if (await store.GetAsync(id) is null) return Results.NotFound();
            // Only the surface id and its current value are projected for each surface.
            return Results.Ok(navigation.GetSurfaces(id)
                .Select(s => new { surfaceId = s.SurfaceId, current = s.Current }).ToList());
        });

        // A deck the host cannot find gives 404 before any view is built.
        decks.MapGet("/{id}/surfaces/{surfaceId}/view", async (string id, string surfaceId, IDeckSurfaceHost host) =>
            await host.GetDeckAsync(id) is null
                ? Results.NotFound()
                : Results.Ok(await host.GetViewAsync(id, surfaceId)));

        decks.MapPost("/{id}/surfaces/{surfaceId}/navigate",
            async (string id, string surfaceId, NavigateRequest request, IDeckSurfaceHost host) =>
            {
                var deck = await host.GetDeckAsync(id);
                if (deck is null) return Results.NotFound();
                // A blank page, or one FindPage cannot resolve in this deck, is rejected with 400
                // naming the deck, so navigation never runs on a bad page.
                if (string.IsNullOrWhiteSpace(request.Page) || DeckSurfaceHost.FindPage(deck, request.Page) is null)
                    return Results.BadRequest(new { error = $"Page '{request.Page}' not found in deck '{deck.Name}'" });
                await host.NavigateToPageAsync(id, surfaceId, request.Page);
                // Returns the view read after navigation, so the client sees the new page.
                return Results.Ok(await host.GetViewAsync(id, surfaceId));
            });

        decks.MapPost("/{id}/surfaces/{surfaceId}/trigger",
            async (string id, string surfaceId, TriggerRequest request, IDeckSurfaceHost host, CancellationToken ct) =>
            {
                if (await host.GetDeckAsync(id) is null) return Results.NotFound();
                // A missing or blank event falls back to DeckControlEvents.Down; Steps passes
                // through and may be null.
                var evt = string.IsNullOrWhiteSpace(request.Event) ? DeckControlEvents.Down : request.Event;
                var error = await host.TriggerAsync(id, surfaceId, request.Row, request.Col, evt, request.Steps, ct);
                // The host returns null on success and an error text otherwise.
                return error is null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { error });
            });
    }

    /// <summary>Turns action args that came in as JSON into plain values, so the deck stores them as such.</summary>
    private static ActionDeck Plain(ActionDeck deck)
    {
        // Visits every action under every event of every control on every page, mutating the deck
        // in place and returning the same instance.
        foreach (var action in deck.Pages.SelectMany(p => p.Controls).SelectMany(c => c.Events.Values).SelectMany(a => a))
        {
            // Actions with null args are left untouched.
            if (action.Args is not null) action.Args = PlainJson.Map(action.Args);
        }
        return deck;
    }
}
