/*
 * Gives access to the tools of a registered `mcp-client` endpoint: listing them, refreshing them
 * from the server, and calling one by name. An ID that is not registered, or that belongs to
 * another kind of endpoint, answers 404. Calling a name that is absent from the cached tool list
 * also answers 404, without contacting the client.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Ai;

namespace TelreLia.Api.Endpoints;

/// <summary><c>/api/v1/mcp-clients/{id}</c>: the tools an <c>mcp-client</c> endpoint found, refreshing and calling them.</summary>
public static class McpClientEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/mcp-clients/{id}");

        group.MapGet("/tools", (string id, IEndpointRegistry endpoints) =>
            endpoints.GetById(id) is McpClientEndpoint client ? Results.Ok(client.Tools) : Results.NotFound());

        group.MapPost("/refresh", async (string id, IEndpointRegistry endpoints, CancellationToken ct) =>
        {
            if (endpoints.GetById(id) is not McpClientEndpoint client) return Results.NotFound();
            await client.RefreshToolsAsync(ct);
            return Results.Ok(client.Tools);
        });

        group.MapPost("/tools/{name}", async (string id, string name, JsonObject? arguments, IEndpointRegistry endpoints, CancellationToken ct) =>
        {
            if (endpoints.GetById(id) is not McpClientEndpoint client) return Results.NotFound();
            // The name is checked against the cached Tools, so a tool the server has only just
            // started offering needs a refresh before it can be called.
            if (client.Tools.All(t => t.Name != name)) return Results.NotFound();
            // A missing or null body is sent to the tool as the empty object "{}".
            var result = await client.CallToolAsync(name, arguments?.ToJsonString() ?? "{}", ct);
            return Results.Ok(new { isError = result.IsError, text = result.Text });
        }).Accepts<JsonObject>(true, "application/json", SfxEndpoints.AnyContentType);
    }
}
