/*
 * Exposes stored Lua scripts: CRUD goes through ScriptStore, runs through ScriptTriggerService,
 * and run control through ScriptRunTracker, with history read from the last-run, activity and
 * version stores. Every script sent to the client is projected through ToDto, which adds the slug
 * from ScriptStore.SlugOf and the folder id from ScriptFolderStore. Both run routes share
 * RunAsync. It resolves the caller's context from the auth middleware, applies the AI visibility
 * check, reads the raw body as JSON args, and returns the outcome with its logs in a 200 even when
 * the script failed.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Core.Ai;
using TelreLia.Core.Modules;
using TelreLia.Scripting;
using TelreLia.Scripting.Runtime;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>/api/v1/scripts</c>: stored scripts, running them (by id or slug, the JSON body as the
/// script's <c>args</c>), their last run, running runs, activity and versions.
/// </summary>
public static class ScriptEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/scripts");

        // GetFolderOf is called once for each script while the list is projected.
        group.MapGet("", async (ScriptStore scripts, ScriptFolderStore folders) =>
            Results.Ok((await scripts.GetAllAsync()).Select(s => ToDto(s, folders)).ToList()));

        group.MapGet("/{id}", async (string id, ScriptStore scripts, ScriptFolderStore folders) =>
            await scripts.GetAsync(id) is { } script ? Results.Ok(ToDto(script, folders)) : Results.NotFound());

        group.MapPost("", async (ScriptDefinition script, ScriptStore scripts, ScriptFolderStore folders) =>
        {
            var saved = await scripts.SaveAsync(script);
            return Results.Created($"/api/v1/scripts/{saved.Id}", ToDto(saved, folders));
        });

        group.MapPut("/{id}", async (string id, ScriptDefinition script, ScriptStore scripts, ScriptFolderStore folders) =>
        {
            if (await scripts.GetAsync(id) is null) return Results.NotFound();
            // The route id overrides any id in the body, so the save replaces the script at that
            // id.
            script.Id = id;
            return Results.Ok(ToDto(await scripts.SaveAsync(script), folders));
        });

        group.MapDelete("/{id}", async (string id, ScriptStore scripts) =>
            await scripts.DeleteAsync(id) ? Results.NoContent() : Results.NotFound());

        // RunAsync reads the raw request body itself, so neither run route binds a body parameter.
        group.MapPost("/{id}/run", async (string id, HttpContext http, ScriptStore scripts, ScriptTriggerService triggers) =>
            await RunAsync(await scripts.GetAsync(id), http, triggers));

        // Same rules as a run by id; an unknown slug gives 404 because RunAsync receives null.
        group.MapPost("/by-slug/{slug}/run", async (string slug, HttpContext http, ScriptStore scripts, ScriptTriggerService triggers) =>
            await RunAsync(await scripts.GetBySlugAsync(slug), http, triggers));

        group.MapPost("/validate", (ValidateRequest request, LuaScriptHost host) =>
        {
            // Null code is validated as an empty string. Invalid code still gives 200, with valid
            // set to false and the error text.
            var error = host.Validate(request.Code ?? "");
            return Results.Ok(new { valid = error is null, error });
        });

        group.MapGet("/{id}/last-run", async (string id, ScriptStore scripts, ScriptLastRunStore lastRuns) =>
        {
            if (await scripts.GetAsync(id) is null) return Results.NotFound();
            // 204 means the script exists but has no recorded last run, which is kept distinct
            // from 404 for an unknown script.
            return lastRuns.Get(id) is { } record ? Results.Ok(record) : Results.NoContent();
        });

        // The literal "/running" outranks "/{id}", so this GET is never read as a script whose id
        // is "running".
        group.MapGet("/running", (ScriptRunTracker tracker) => Results.Ok(tracker.GetRunning().Select(r => new
        {
            runId = r.RunId,
            scriptId = r.ScriptId,
            scriptName = r.ScriptName,
            source = r.Source,
            startedAtUtc = r.StartedAtUtc,
            elapsedMs = r.ElapsedMs,
        }).ToList()));

        // Stop's boolean result decides between 200 echoing the runId and 404.
        group.MapPost("/runs/{runId}/stop", (string runId, ScriptRunTracker tracker) =>
            tracker.Stop(runId) ? Results.Ok(new { runId }) : Results.NotFound());

        group.MapPost("/stop-all", (ScriptRunTracker tracker) => Results.Ok(new { stopped = tracker.StopAll() }));

        group.MapGet("/activity", (ScriptActivityLog activity) => Results.Ok(activity.GetAll()));

        group.MapGet("/{id}/versions", async (string id, ScriptStore scripts, ScriptVersionStore versions) =>
            await scripts.GetAsync(id) is null ? Results.NotFound() : Results.Ok(await versions.ListAsync(id)));

        group.MapPost("/{id}/versions/{number:int}/restore", async (string id, int number, ScriptStore scripts,
            ScriptVersionStore versions, ScriptFolderStore folders) =>
        {
            var script = await scripts.GetAsync(id);
            // The version is only looked up when the script exists; a missing script or version
            // number both give 404.
            var version = script is null ? null : await versions.GetAsync(id, number);
            if (script is null || version is null) return Results.NotFound();
            // Only the code is restored; the script's name, enabled flags and other current fields
            // are kept, and the result is saved like an edit.
            script.Code = version.Code;
            return Results.Ok(ToDto(await scripts.SaveAsync(script), folders));
        });
    }

    private static async Task<IResult> RunAsync(ScriptDefinition? script, HttpContext http, ScriptTriggerService triggers)
    {
        if (script is null) return Results.NotFound();
        var context = ShowAuthMiddleware.ContextFor(http);
        // DenyScriptRun returns a reason string or null. A reason gives 400 before the body is
        // read or anything runs.
        if (AiVisibility.DenyScriptRun(context, script) is { } denied) return Results.BadRequest(new { error = denied });

        JsonElement? args;
        try
        {
            using var reader = new StreamReader(http.Request.Body);
            var text = await reader.ReadToEndAsync(http.RequestAborted);
            // Example: an empty or whitespace body gives null args, {"a":1} gives an object
            // element, and "{" throws a JsonException that becomes 400. Clone makes the element
            // independent of the parsed document.
            args = string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }

        // The run is tagged with source "api", uses the caller's context, and is cancelled if the
        // client disconnects.
        var result = await triggers.RunStoredAsync(script, "api", args, context, http.RequestAborted);
        // Always 200: success and error describe the script's own outcome, and the value goes
        // through LuaMarshal.ToJsonFriendly so that it can be serialized.
        return Results.Ok(new
        {
            scriptId = script.Id,
            success = result.Success,
            error = result.Error,
            value = LuaMarshal.ToJsonFriendly(result.Value),
            logs = result.Logs,
        });
    }

    /// <summary>
    /// The slug is computed by ScriptStore.SlugOf rather than read from a field, and the folder id
    /// comes from the folder store.
    /// </summary>
    private static object ToDto(ScriptDefinition script, ScriptFolderStore folders) => new
    {
        id = script.Id,
        name = script.Name,
        slug = ScriptStore.SlugOf(script),
        code = script.Code,
        enabled = script.Enabled,
        aiEnabled = script.AiEnabled,
        folderId = folders.GetFolderOf(script.Id),
    };

    private sealed record ValidateRequest(string? Code);
}
