/*
 * Serves the command catalog from ICommandRegistry, leaving out commands flagged as hidden, and
 * runs one command through ICommandBus. The run route passes the parsed JSON arguments and the
 * auth context from ShowAuthMiddleware. The registry lookup comes first, so an unknown id gives
 * 404 before any body is read.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Core.Commands;

namespace TelreLia.Api.Endpoints;

/// <summary>The command catalog and running a command as the caller.</summary>
public static class CommandEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/commands", (ICommandRegistry registry) => Results.Ok(
            registry.All
                .Where(c => !c.HideFromCatalog)
                .Select(c => new { c.Id, c.Summary, c.Permission, c.Module, c.Args })));

        app.MapPost("/api/v1/commands/{id}", async (string id, HttpContext http, ICommandRegistry registry, ICommandBus bus) =>
        {
            if (registry.Get(id) is null) return Results.NotFound(CommandResult.Fail($"Unknown command: {id}"));
            Dictionary<string, object?>? args = null;
            // The body is read only if Content-Length is positive or a Transfer-Encoding header
            // exists, since chunked bodies carry no length. Otherwise args stays null.
            if (http.Request.ContentLength is > 0 || http.Request.Headers.TransferEncoding.Count > 0)
            {
                try
                {
                    args = await http.Request.ReadFromJsonAsync<Dictionary<string, object?>>(http.RequestAborted);
                }
                catch (JsonException ex)
                {
                    // Malformed JSON, or JSON that is not an object (for example an array), throws
                    // JsonException and becomes a 400 carrying the parser's message.
                    return Results.BadRequest(CommandResult.Fail($"Arguments must be a JSON object: {ex.Message}"));
                }
            }
            // The request-aborted token stops the command when the client disconnects.
            var result = await bus.ExecuteAsync(id, args, ShowAuthMiddleware.ContextFor(http), http.RequestAborted);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });
    }
}
