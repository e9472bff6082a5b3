/*
 * Maps media processor create, read, update and delete onto MediaProcessorService, and exposes
 * each processor's latest published snapshot. The snapshot route asks two separate questions in
 * turn: whether the processor exists, then whether it has published anything. That order separates
 * a bare 404 from a 404 that carries an explanation.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.MediaProcessors;
using TelreLia.Core.Media;

namespace TelreLia.Api.Endpoints;

/// <summary>Routes under <c>/api/v1/media-processors</c>: processor CRUD and each processor's latest snapshot.</summary>
public static class MediaProcessorEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/media-processors");

        group.MapGet("", async (MediaProcessorService service) => Results.Ok(await service.ListAsync()));

        group.MapGet("/{id}", async (string id, MediaProcessorService service) =>
            await service.GetAsync(id) is { } processor ? Results.Ok(processor) : Results.NotFound());

        group.MapPost("", async (MediaProcessor processor, MediaProcessorService service) =>
        {
            var created = await service.CreateAsync(processor);
            // The Id is escaped for use in a URL path, so an Id such as "a/b c" appears in the
            // Location as "a%2Fb%20c".
            return Results.Created($"/api/v1/media-processors/{Uri.EscapeDataString(created.Id)}", created);
        });

        // Both the route ID and the body are handed to the service; a null result, meaning no such
        // processor, answers 404.
        group.MapPut("/{id}", async (string id, MediaProcessor processor, MediaProcessorService service) =>
            await service.UpdateAsync(id, processor) is { } updated ? Results.Ok(updated) : Results.NotFound());

        group.MapDelete("/{id}", async (string id, MediaProcessorService service) =>
            await service.DeleteAsync(id) ? Results.NoContent() : Results.NotFound());

        group.MapGet("/{id}/snapshot", async (string id, MediaProcessorService service) =>
        {
            // Checking the processor first keeps "unknown processor" apart from "no snapshot yet",
            // which carries an error text.
            if (await service.GetAsync(id) is null) return Results.NotFound();
            return service.GetSnapshot(id) is { } snapshot
                ? Results.Ok(snapshot)
                : Results.NotFound(new { error = "The processor has published no snapshot yet" });
        });
    }
}
