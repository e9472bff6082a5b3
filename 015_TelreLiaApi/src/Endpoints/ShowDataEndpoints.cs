/*
 * Maps the show routes under /api/v1/shows, every one behind the super-admin filter: the manifest
 * list, choosing the show opened at the next start, exporting one show as a zip, and importing a
 * zip read straight from the request body. ShowManifestStore answers the list and active-show
 * calls. ShowPackageService builds and reads the packages.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Api.ShowLifecycle;
using TelreLia.Core.Storage;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// The shows of this server: the list, the show opened at the next start, and show packages
/// (export and import).
/// </summary>
public static class ShowDataEndpoints
{
    public static void Map(WebApplication app)
    {
        // The filter sits on the group, so it runs before each route mapped on it below.
        var group = app.MapGroup("/api/v1/shows").AddEndpointFilter(ShowAuthMiddleware.RequireSuperAdmin);

        group.MapGet("", (ShowManifestStore manifest) => Results.Ok(manifest.List()));

        group.MapPut("/active", (SetActiveShowRequest body, ShowManifestStore manifest) =>
            manifest.SetActive(body.Id)
                ? Results.Ok(manifest.List())
                : Results.NotFound(new { error = $"Show '{body.Id}' not found" }));

        group.MapGet("/{id}/package", async (string id, ShowManifestStore manifest, ShowPackageService packages, CancellationToken ct) =>
        {
            var zip = await packages.ExportAsync(id, ct);
            if (zip is null) return Results.NotFound(new { error = $"Show '{id}' not found" });
            // First assumes the manifest still lists the id ExportAsync just found. A blank name
            // falls back to the id, so show "a1" with an empty name downloads as "a1.zip".
            var name = manifest.List().Shows.First(s => s.Id == id).Name;
            return Results.File(zip, "application/zip", $"{(string.IsNullOrWhiteSpace(name) ? id : name)}.zip");
        });

        group.MapPost("/package", async (HttpRequest request, string? name, ShowPackageService packages, CancellationToken ct) =>
        {
            try
            {
                // The raw body stream goes to the import as it is. An InvalidDataException becomes
                // a 400 with its message, and other exceptions pass out of the route.
                var entry = await packages.ImportAsync(request.Body, string.IsNullOrWhiteSpace(name) ? "Imported show" : name, ct);
                return Results.Ok(entry);
            }
            catch (InvalidDataException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }
}
