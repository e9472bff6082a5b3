/*
 * Maps switchable-frame create, read, update, delete and source select onto SwitchableFrameStore.
 * Update and select look the frame up first and answer 404 for an unknown id before writing
 * anything. Delete relies on the store's boolean instead.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelreLia.Api.Endpoints;

/// <summary>Routes under <c>/api/v1/switchable-frames</c>: frame CRUD and source select.</summary>
public static class SwitchableFrameEndpoints
{
    /// <summary>Body of <c>select</c>: the source id.</summary>
    public sealed record SelectRequest(string? Source);

    public static void Map(WebApplication app)
    {
        var frames = app.MapGroup("/api/v1/switchable-frames");

        frames.MapGet("", async (SwitchableFrameStore store) => Results.Ok(await store.GetAllAsync()));

        frames.MapGet("/{id}", async (string id, SwitchableFrameStore store) =>
            await store.GetAsync(id) is { } frame ? Results.Ok(frame) : Results.NotFound());

        frames.MapPost("", async (SwitchableFrame frame, SwitchableFrameStore store) =>
        {
            var saved = await store.SaveAsync(frame);
            // The Location header uses the id of the frame SaveAsync returns, not the id in the
            // request body.
            return Results.Created($"/api/v1/switchable-frames/{saved.Id}", saved);
        });

        frames.MapPut("/{id}", async (string id, SwitchableFrame frame, SwitchableFrameStore store) =>
        {
            if (await store.GetAsync(id) is null) return Results.NotFound();
            // The route id overwrites any id in the body, so a PUT always writes the frame it
            // addressed.
            frame.Id = id;
            return Results.Ok(await store.SaveAsync(frame));
        });

        frames.MapDelete("/{id}", async (string id, SwitchableFrameStore store) =>
            await store.DeleteAsync(id) ? Results.NoContent() : Results.NotFound());

        frames.MapPost("/{id}/select", async (string id, SelectRequest request, SwitchableFrameStore store) =>
        {
            if (await store.GetAsync(id) is null) return Results.NotFound();
            try
            {
                // A missing source is passed on as an empty string, leaving the store to reject
                // it. An ArgumentException from SelectAsync becomes a 400 with its message.
                return Results.Ok(await store.SelectAsync(id, request.Source ?? ""));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }
}
