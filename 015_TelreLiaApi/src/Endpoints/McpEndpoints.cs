using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Mcp;

namespace TelreLia.Api.Endpoints;

/// <summary><c>POST /api/v1/mcp</c>: the program's MCP server; a notification is accepted with 202.</summary>
public static class McpEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/mcp", async (JsonObject message, McpServerService mcp, CancellationToken ct) =>
            await mcp.HandleAsync(message, ct) is { } reply ? Results.Json(reply) : Results.StatusCode(StatusCodes.Status202Accepted));
    }
}
