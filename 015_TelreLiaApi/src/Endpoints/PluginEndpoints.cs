/*
 * Maps the plugin HTTP API onto minimal-API routes, and each handler takes its services from
 * dependency injection and turns their outcome into a status code. Catalog and key routes go to
 * the catalog service and the trust store, and install and uninstall go to the plugin manager. The
 * instance routes look the id up in the endpoint registry and act only when it resolves to a
 * PluginEndpoint. Failures that a service signals with an exception are caught per route and
 * returned as 400 with the message, and an unknown id gives 404.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TelreLia.Io;
using TelreLia.Plugins;
using TelreLia.Scripting.Runtime;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>/api/v1/plugins</c>: the plugin catalog, package install and uninstall, the trusted signing
/// keys, and a plugin instance's logs, actions and pages.
/// </summary>
public static class PluginEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/plugins");

        // The pattern is empty, so this handler answers GET /api/v1/plugins itself.
        group.MapGet("", (PluginCatalogService catalog) => Results.Ok(catalog.GetCatalog()));

        group.MapGet("/keys", (PluginTrustStore trust) => Results.Ok(trust.GetAll()));

        group.MapPost("/keys", (PluginKeyRequest body, PluginTrustStore trust) =>
        {
            // A whitespace-only field counts as missing, so Add is only reached when both values
            // have visible text.
            if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.PublicKeyPem))
            {
                return Results.BadRequest(new { error = "name and publicKeyPem are required" });
            }
            try
            {
                return Results.Ok(trust.Add(body.Name, body.PublicKeyPem));
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from Add becomes 400 carrying its message; any other
                // exception propagates.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        group.MapDelete("/keys/{keyId}", (string keyId, PluginTrustStore trust) =>
            trust.Remove(keyId) ? Results.NoContent() : Results.NotFound());

        // The literal "/keys" route outranks this parameter route, so GET /keys never reaches
        // FindVersion with the id "keys".
        group.MapGet("/{id}", (string id, PluginManager manager) =>
            manager.FindVersion(id) is { } installed ? Results.Ok(installed) : Results.NotFound());

        // The body is the .bpplugin package; each grant (repeated or comma-separated) names a
        // capability the operator grants.
        group.MapPost("", async (HttpRequest request, [FromQuery] string[]? grant, PluginManager manager, CancellationToken ct) =>
        {
            // Example: ?grant=a,b&grant= c gives a, b, c, because empty pieces are dropped and
            // spaces are trimmed; with no grant parameter the sequence is empty.
            var grants = (grant ?? [])
                .SelectMany(g => g.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            try
            {
                // The raw request body stream is the package, so no other parameter on this route
                // may bind or read the body.
                return Results.Ok(await manager.InstallAsync(request.Body, grants, ct));
            }
            catch (PluginValidationException ex)
            {
                // A validation failure returns both the summary message and the list of individual
                // errors.
                return Results.BadRequest(new { error = ex.Message, errors = ex.Errors });
            }
        });

        group.MapDelete("/{id}", async (string id, PluginManager manager, CancellationToken ct) =>
            await manager.UninstallAsync(id, ct) ? Results.NoContent() : Results.NotFound());

        // GetById can return other endpoint kinds, and those also give 404 because only a
        // PluginEndpoint has logs here.
        group.MapGet("/instances/{id}/logs", (string id, EndpointRegistry registry) =>
            registry.GetById(id) is PluginEndpoint endpoint ? Results.Ok(endpoint.RecentLogs) : Results.NotFound());

        group.MapPost("/instances/{id}/actions/{action}",
            async (string id, string action, Dictionary<string, object?>? args, EndpointRegistry registry, CancellationToken ct) =>
            {
                if (registry.GetById(id) is not PluginEndpoint endpoint)
                {
                    return Results.NotFound();
                }
                // A missing or null JSON body becomes an empty dictionary, so the action always
                // receives a non-null argument map.
                var result = await endpoint.InvokeActionAsync(action, args ?? [], ct);
                // The same result object is returned either way; only its Success flag chooses
                // between 200 and 400.
                return result.Success ? Results.Ok(result) : Results.BadRequest(result);
            });

        group.MapGet("/instances/{id}/pages/{page}",
            async (string id, string page, int rows, int cols, EndpointRegistry registry, CancellationToken ct) =>
            {
                if (registry.GetById(id) is not PluginEndpoint endpoint)
                {
                    return Results.NotFound();
                }
                try
                {
                    return Results.Ok(await endpoint.RenderPageAsync(page, rows, cols, ct));
                }
                catch (Exception ex) when (ex is InvalidOperationException or LuaRuntimeException)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            });
    }
}
