/*
 * Exposes script folders over HTTP (list, read, create, rename, delete) plus filing a script into
 * a folder, passing request data to ScriptFolderStore and turning its answers into status codes.
 * Store refusals arrive as ArgumentException and become 400 with the message. A null or false
 * answer from the store becomes 404.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelreLia.Api.Endpoints;

/// <summary><c>/api/v1/script-folders</c>: script folders; <c>PUT /api/v1/scripts/{id}/folder</c> files a script.</summary>
public static class ScriptFolderEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/script-folders");

        group.MapGet("", (ScriptFolderStore folders) => Results.Ok(folders.ListFolders()));

        group.MapGet("/{id}", (string id, ScriptFolderStore folders) =>
            folders.GetFolder(id) is { } folder ? Results.Ok(folder) : Results.NotFound());

        group.MapPost("", (FolderRequest request, ScriptFolderStore folders) =>
        {
            try
            {
                // A missing name becomes an empty string, so the store's blank-name check refuses
                // it with 400 instead of null reaching the store.
                var folder = folders.CreateFolder(request.Name ?? "");
                return Results.Created($"/api/v1/script-folders/{folder.Id}", folder);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        group.MapPut("/{id}", (string id, FolderRequest request, ScriptFolderStore folders) =>
        {
            try
            {
                return folders.RenameFolder(id, request.Name ?? "") is { } folder ? Results.Ok(folder) : Results.NotFound();
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // The store also takes every script out of the deleted folder before this answers 204.
        group.MapDelete("/{id}", (string id, ScriptFolderStore folders) =>
            folders.DeleteFolder(id) ? Results.NoContent() : Results.NotFound());

        app.MapPut("/api/v1/scripts/{id}/folder", async (string id, AssignRequest request, ScriptStore scripts, ScriptFolderStore folders) =>
        {
            // ScriptStore.GetAsync returns null for unknown and deleted scripts alike, so both get
            // 404 before any folder is changed.
            if (await scripts.GetAsync(id) is null) return Results.NotFound();
            try
            {
                folders.SetFolder(id, request.FolderId);
                // The folder id is read back rather than echoed, so a null or blank FolderId,
                // which unfiles the script, answers folderId null.
                return Results.Ok(new { scriptId = id, folderId = folders.GetFolderOf(id) });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });
    }

    private sealed record FolderRequest(string? Name);

    private sealed record AssignRequest(string? FolderId);
}
