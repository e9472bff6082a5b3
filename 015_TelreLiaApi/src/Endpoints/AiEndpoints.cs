using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Ai;
using TelreLia.Core.Ai;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Ai;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// <c>/api/v1/ai</c>: prompting <c>llm</c> endpoints and their conversations, AI sessions, the
/// tool catalog, and the routes and session of <c>voice-llm</c> endpoints.
/// </summary>
public static class AiEndpoints
{
    /// <summary>A prompt: the message, an optional named conversation and image attachments.</summary>
    public sealed record PromptRequest(string Message, string? Conversation, List<AiPromptAttachment>? Attachments);

    /// <summary>Whether a voice route transmits.</summary>
    public sealed record RouteRequest(bool Enabled);

    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/ai");

        // The endpoint is checked before the message, so an unknown endpoint gives 404 even with
        // an empty message.
        group.MapPost("/{ep}/prompt", async (string ep, PromptRequest request, IEndpointRegistry endpoints, IAiPromptGateway gateway, CancellationToken ct) =>
        {
            if (AiPromptGateway.Find<LlmEndpoint>(endpoints, ep) is null) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(request.Message)) return Results.BadRequest(new { error = "message is required" });
            // Attachments and Conversation may be null, and they are passed on unchanged.
            return Results.Ok(await gateway.PromptAsync(ep, request.Message, request.Attachments, request.Conversation, ct));
        });

        // Still 200 when nothing was running; the body's "aborted" says whether anything stopped.
        group.MapPost("/{ep}/abort", (string ep, IEndpointRegistry endpoints, IAiPromptGateway gateway) =>
            AiPromptGateway.Find<LlmEndpoint>(endpoints, ep) is null ? Results.NotFound() : Results.Ok(new { aborted = gateway.Abort(ep) }));

        group.MapGet("/{ep}/conversations", (string ep, IEndpointRegistry endpoints) =>
            AiPromptGateway.Find<LlmEndpoint>(endpoints, ep) is { } llm ? Results.Ok(llm.ListConversations()) : Results.NotFound());

        group.MapDelete("/{ep}/conversations", (string ep, IEndpointRegistry endpoints) =>
            AiPromptGateway.Find<LlmEndpoint>(endpoints, ep) is { } llm ? Results.Ok(new { cleared = llm.ResetAllConversations() }) : Results.NotFound());

        group.MapGet("/{ep}/conversations/{name}", (string ep, string name, IEndpointRegistry endpoints) =>
            AiPromptGateway.Find<LlmEndpoint>(endpoints, ep)?.GetConversation(name) is { } conversation ? Results.Ok(conversation) : Results.NotFound());

        // Gives 204 whether or not a conversation of that name existed.
        group.MapDelete("/{ep}/conversations/{name}", (string ep, string name, IEndpointRegistry endpoints) =>
        {
            if (AiPromptGateway.Find<LlmEndpoint>(endpoints, ep) is not { } llm) return Results.NotFound();
            llm.ResetConversation(name);
            return Results.NoContent();
        });

        // ?endpoint= narrows the list to one id. An id not in the registry gives an empty list,
        // not 404.
        group.MapGet("/sessions", (string? endpoint, IEndpointRegistry endpoints, AiSessionManager sessions) =>
            Results.Ok(endpoints.GetAll()
                .Where(e => endpoint is null || e.Id == endpoint)
                .SelectMany(e => sessions.GetForEndpoint(e.Id))
                .ToList()));

        // A known session gives 200 even if the abort reports false.
        group.MapPost("/sessions/{id}/abort", (string id, AiSessionManager sessions) =>
            sessions.Get(id) is null ? Results.NotFound() : Results.Ok(new { aborted = sessions.Abort(id) }));

        group.MapGet("/tools", async (IToolCatalog catalog, CancellationToken ct) =>
            Results.Ok(await catalog.GetToolsAsync(ToolPolicy.All, ct)));

        group.MapGet("/voice/{ep}/status", (string ep, IEndpointRegistry endpoints) =>
            AiPromptGateway.Find<VoiceLlmEndpoint>(endpoints, ep) is { } voice ? Results.Ok(voice.GetStatus()) : Results.NotFound());

        // This route does not go through Find. 404 here means SetRouteEnabled returned false.
        group.MapPut("/voice/{ep}/routes/{source}", (string ep, string source, RouteRequest request, IVoiceRouteControl voice) =>
            voice.SetRouteEnabled(ep, source, request.Enabled) ? Results.NoContent() : Results.NotFound());

        // Still 200 when no session was running; "stopped" reports StopSessionAsync's result.
        group.MapPost("/voice/{ep}/stop", async (string ep, IEndpointRegistry endpoints, IVoiceRouteControl voice, CancellationToken ct) =>
            AiPromptGateway.Find<VoiceLlmEndpoint>(endpoints, ep) is null
                ? Results.NotFound()
                : Results.Ok(new { stopped = await voice.StopSessionAsync(ep, ct) }));
    }
}
