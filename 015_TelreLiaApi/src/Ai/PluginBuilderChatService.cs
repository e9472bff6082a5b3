using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Ai;
using TelreLia.Plugins;

namespace TelreLia.Api.Ai;

/// <summary>
/// The plugin builder's chat: one turn of a workspace's conversation runs on the workspace's LLM
/// endpoint (<see cref="PluginWorkspaceInfo.LlmEndpointId"/>) with the
/// <see cref="PluginBuilderTools"/> acting on that workspace, the conversation so far read from
/// the workspace's <c>chat.json</c>, and the turn appended to it.
/// </summary>
public sealed class PluginBuilderChatService
{
    private readonly PluginWorkspaceService _workspaces;
    private readonly PluginBuilderTools _tools;
    private readonly IEndpointRegistry _registry;

    public PluginBuilderChatService(PluginWorkspaceService workspaces, PluginBuilderTools tools, IEndpointRegistry registry)
    {
        _workspaces = workspaces;
        _tools = tools;
        _registry = registry;
    }

    /// <summary>
    /// Sends <paramref name="message"/> in the workspace's chat. Throws
    /// <see cref="PluginWorkspaceNotFoundException"/> for an unknown workspace and
    /// <see cref="InvalidOperationException"/> when the workspace names no running LLM endpoint.
    /// </summary>
    public async Task<LlmScopedResult> SendAsync(string workspaceId, string message, CancellationToken ct = default)
    {
        var workspace = _workspaces.Get(workspaceId) ?? throw new PluginWorkspaceNotFoundException(workspaceId);
        if (string.IsNullOrWhiteSpace(workspace.LlmEndpointId))
        {
            throw new InvalidOperationException("the workspace has no LLM endpoint (set llmEndpointId)");
        }
        if (_registry.GetById(workspace.LlmEndpointId) is not LlmEndpoint llm)
        {
            throw new InvalidOperationException($"LLM endpoint '{workspace.LlmEndpointId}' not found");
        }

        var history = ReadHistory(workspaceId);
        var scope = new LlmScopedSession(
            SystemPrompt(workspace),
            _tools.Definitions,
            (_, toolName, argumentsJson, token) => _tools.InvokeAsync(workspaceId, toolName, argumentsJson, token),
            history,
            SessionKind: "plugin-builder");
        var result = await llm.SendScopedAsync(message, scope, ct);

        // Only a completed turn is kept: a failed one may end on tool calls without their answers,
        // which the next request could not send.
        if (result.Ok)
        {
            var transcript = new JsonArray();
            foreach (var entry in history)
            {
                transcript.Add(entry.DeepClone());
            }
            transcript.Add(new JsonObject { ["role"] = "user", ["content"] = message });
            foreach (var entry in result.NewMessages)
            {
                transcript.Add(entry.DeepClone());
            }
            _workspaces.WriteChatJson(workspaceId, transcript.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        return result;
    }

    /// <summary>The messages stored in chat.json; none when there is no chat yet or it is not a message list.</summary>
    private List<JsonObject> ReadHistory(string workspaceId)
    {
        var json = _workspaces.ReadChatJson(workspaceId);
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }
        try
        {
            return JsonNode.Parse(json) is JsonArray messages ? messages.OfType<JsonObject>().Select(m => (JsonObject)m.DeepClone()).ToList() : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string SystemPrompt(PluginWorkspaceInfo workspace) =>
        $"""
        You help write a TelreLia show plugin "{workspace.Name}" (plugin id {workspace.PluginId}, template {workspace.Template}).
        The plugin is a tree of files: plugin.json (the manifest) and the Lua entry file (main.lua) at the root,
        Lua modules under lib/, web pages, images, audio and other media under assets/.
        Use the tools to read and change the files; write whole files. After changes, run validate and fix what it reports.
        Answer briefly and say which files you changed.
        """;
}
