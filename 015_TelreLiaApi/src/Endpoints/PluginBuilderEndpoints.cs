/*
 * Maps the plugin builder's workspace API onto PluginWorkspaceService, and sends chat messages
 * through PluginBuilderChatService. Every handler except list and get runs inside Guard or
 * GuardAsync, which use Failure to turn known exceptions into 404 or 400 and let all others
 * propagate. The file routes use a catch-all path segment so nested paths such as "src/a/b.lua"
 * reach the service whole. Chat history is stored and returned as raw JSON text, while posting to
 * chat sends a new message.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using TelreLia.Api.Ai;
using TelreLia.Plugins;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>/api/v1/plugin-workspaces</c>: the plugin builder's workspaces — create from a template,
/// edit the source tree, validate, pack to a <c>.bpplugin</c>, and the workspace's chat.
/// </summary>
public static class PluginBuilderEndpoints
{
    /// <summary>
    /// Shared lookup from a file extension to a MIME type. An unknown extension is served as
    /// application/octet-stream.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/plugin-workspaces");

        group.MapGet("", (PluginWorkspaceService workspaces) => Results.Ok(workspaces.List()));

        group.MapGet("/{id}", (string id, PluginWorkspaceService workspaces) =>
            workspaces.Get(id) is { } info ? Results.Ok(info) : Results.NotFound());

        // The template defaults to Device. A missing name or plugin ID is passed on as "", and any
        // rejection by the service reaches the client as the status Failure picks.
        group.MapPost("", (WorkspaceCreateRequest body, PluginWorkspaceService workspaces) =>
            Guard(() => Results.Ok(workspaces.Create(body.Name ?? "", body.PluginId ?? "",
                body.Template ?? PluginWorkspaceTemplates.Device))));

        group.MapPut("/{id}", (string id, WorkspaceUpdateRequest body, PluginWorkspaceService workspaces) =>
            Guard(() => Results.Ok(workspaces.Update(id, body.Name, body.LlmEndpointId))));

        group.MapDelete("/{id}", (string id, PluginWorkspaceService workspaces) =>
            Guard(() =>
            {
                workspaces.Delete(id);
                return Results.NoContent();
            }));

        group.MapGet("/{id}/files", (string id, PluginWorkspaceService workspaces) =>
            Guard(() => Results.Ok(workspaces.ListFiles(id))));

        // The `{**path}` catch-all keeps slashes, so "src/main.lua" arrives as one path. A null
        // path from the service answers 404 with no body.
        group.MapGet("/{id}/files/{**path}", (string id, string path, PluginWorkspaceService workspaces) =>
            Guard(() => workspaces.GetFilePath(id, path) is { } full
                ? Results.File(full, ContentTypes.TryGetContentType(full, out var type) ? type : "application/octet-stream")
                : Results.NotFound()));

        // The raw request body is streamed to the file without model binding, so any content type
        // and binary content is accepted.
        group.MapPut("/{id}/files/{**path}", (string id, string path, HttpRequest request, PluginWorkspaceService workspaces,
            CancellationToken ct) => GuardAsync(async () =>
        {
            await workspaces.WriteFileAsync(id, path, request.Body, ct);
            return Results.NoContent();
        }));

        group.MapDelete("/{id}/files/{**path}", (string id, string path, PluginWorkspaceService workspaces) =>
            Guard(() =>
            {
                workspaces.DeleteFile(id, path);
                return Results.NoContent();
            }));

        group.MapPost("/{id}/rename", (string id, WorkspaceRenameRequest body, PluginWorkspaceService workspaces) =>
            Guard(() =>
            {
                workspaces.Rename(id, body.From ?? "", body.To ?? "");
                return Results.NoContent();
            }));

        // Validation problems come back as 200 with valid false and the error list. Only thrown
        // exceptions become 400 or 404.
        group.MapPost("/{id}/validate", (string id, PluginWorkspaceService workspaces, CancellationToken ct) =>
            GuardAsync(async () =>
            {
                var errors = await workspaces.ValidateAsync(id, ct);
                return Results.Ok(new { valid = errors.Count == 0, errors });
            }));

        group.MapGet("/{id}/pack", (string id, PluginWorkspaceService workspaces, CancellationToken ct) =>
            GuardAsync(async () =>
            {
                // The package is built in memory and sent as a zip download under the file name
                // the service chose.
                var (bytes, fileName) = await workspaces.PackAsync(id, ct);
                return Results.File(bytes, "application/zip", fileName);
            }));

        // When no chat is stored the client gets "[]", so the response is always a JSON array.
        group.MapGet("/{id}/chat", (string id, PluginWorkspaceService workspaces) =>
            Guard(() => Results.Content(workspaces.ReadChatJson(id) ?? "[]", "application/json")));

        group.MapPut("/{id}/chat", (string id, HttpRequest request, PluginWorkspaceService workspaces) =>
            GuardAsync(async () =>
            {
                // The body is read whole as text and stored as it is; it is not parsed or checked
                // as JSON here.
                using var reader = new StreamReader(request.Body);
                workspaces.WriteChatJson(id, await reader.ReadToEndAsync());
                return Results.NoContent();
            }));

        group.MapDelete("/{id}/chat", (string id, PluginWorkspaceService workspaces) =>
            Guard(() =>
            {
                workspaces.DeleteChatJson(id);
                return Results.NoContent();
            }));

        group.MapPost("/{id}/chat", (string id, WorkspaceChatRequest body, PluginBuilderChatService chat, CancellationToken ct) =>
            GuardAsync(async () =>
            {
                // A blank message is rejected before the chat service is called.
                if (string.IsNullOrWhiteSpace(body.Message))
                {
                    return Results.BadRequest(new { error = "message is required" });
                }
                var result = await chat.SendAsync(id, body.Message, ct);
                return Results.Ok(new { ok = result.Ok, text = result.Text, error = result.Error, sessionId = result.SessionId });
            }));
    }

    /// <summary>
    /// Failure runs inside the exception filter: when it returns null the filter is false, so the
    /// exception is never caught and keeps its original stack as it propagates.
    /// </summary>
    private static IResult Guard(Func<IResult> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex) when (Failure(ex) is { } result)
        {
            return result;
        }
    }

    /// <summary>
    /// Asynchronous twin of Guard. Awaiting inside the try is what brings a faulted task's
    /// exception into the filter; returning the task without awaiting it would skip the mapping.
    /// </summary>
    private static async Task<IResult> GuardAsync(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception ex) when (Failure(ex) is { } result)
        {
            return result;
        }
    }

    /// <summary>404 for an unknown workspace or file, 400 for what the workspace rules or the package check reject.</summary>
    private static IResult? Failure(Exception ex) => ex switch
    {
        PluginWorkspaceNotFoundException or FileNotFoundException => Results.NotFound(new { error = ex.Message }),
        PluginWorkspaceRuleException rule => Results.BadRequest(new
        {
            error = rule.Message, code = rule.Violation.Code, suggestedPath = rule.Violation.SuggestedPath,
        }),
        PluginValidationException invalid => Results.BadRequest(new { error = invalid.Message, errors = invalid.Errors }),
        ArgumentException or InvalidOperationException => Results.BadRequest(new { error = ex.Message }),
        _ => null,
    };
}
