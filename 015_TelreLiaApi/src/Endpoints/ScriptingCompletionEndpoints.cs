/*
 * Serves what the script editor draws on. One GET combines script objects, callable scripts with
 * the public functions parsed from their source, and every command not hidden from the catalog.
 * Another GET returns Lua API help text for an optional topic.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Commands;
using TelreLia.Scripting;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>/api/v1/scripting</c>: what the script editor completes (script objects, callable scripts
/// with their public functions, registry commands) and the Lua API help.
/// </summary>
public static class ScriptingCompletionEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/scripting/completions", async (IScriptObjectCatalog objects, IScriptCallCatalog scripts,
            ICommandRegistry commands, HttpContext http) =>
        {
            // The request's abort token is handed to both catalog calls, so a dropped connection
            // can stop them early.
            var ct = http.RequestAborted;
            return Results.Ok(new
            {
                objects = await objects.GetObjectsAsync(ct),
                scripts = (await scripts.ListAsync(ct)).Select(s => new
                {
                    id = s.Id,
                    name = s.Name,
                    slug = s.Slug,
                    enabled = s.Enabled,
                    functions = LuaScriptHost.GetPublicFunctionDeclarations(s.Source),
                }).ToList(),
                commands = commands.All.Where(c => !c.HideFromCatalog).Select(c => new
                {
                    id = c.Id,
                    summary = c.Summary,
                    module = c.Module,
                    args = c.Args,
                }).ToList(),
            });
        });

        // topic is an optional query value; it is passed to GetScriptingHelp as given, null
        // included, and echoed back beside the text.
        app.MapGet("/api/v1/scripting/help", (string? topic) =>
            Results.Ok(new { topic, text = LuaScriptHost.GetScriptingHelp(topic) }));
    }
}
