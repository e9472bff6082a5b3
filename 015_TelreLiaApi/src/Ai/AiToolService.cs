using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TelreLia.Api.Endpoints;
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;
using TelreLia.Core.ScriptData;

namespace TelreLia.Api.Ai;

/// <summary>
/// Offers the command registry and the AI-visible scripts to models as tools, and runs the
/// tool calls they make through the command bus, inside the caller's tool policy.
/// </summary>
public sealed partial class AiToolService : IToolCatalog, IToolInvoker
{
    private readonly ICommandRegistry _registry;
    private readonly ICommandBus _bus;
    private readonly ScriptStore _scripts;

    public AiToolService(ICommandRegistry registry, ICommandBus bus, ScriptStore scripts)
    {
        _registry = registry;
        _bus = bus;
        _scripts = scripts;
    }

    /// <summary>
    /// Commands the policy admits (catalogued ones only) and, where the policy enumerates scripts,
    /// the scripts listed for agents that it admits.
    /// </summary>
    public async Task<IReadOnlyList<ToolDefinition>> GetToolsAsync(ToolPolicy policy, CancellationToken ct = default)
    {
        var tools = new List<ToolDefinition>();
        if (policy.EnumeratesCommandTools)
        {
            foreach (var command in _registry.All)
            {
                if (command.HideFromCatalog || !policy.AllowsCommand(command.Id, command.Module)) continue;
                tools.Add(new ToolDefinition(ToolName(command.Id), command.Summary, Schema(command.Args),
                    ToolKind.Command, command.Id, command.Module));
            }
        }
        if (policy.EnumeratesScriptTools)
        {
            foreach (var script in await _scripts.GetAllAsync())
            {
                if (!AiVisibility.ScriptListedForAgent(script) || !policy.AllowsScript(script.Id)) continue;
                tools.Add(new ToolDefinition(ToolName("script." + ScriptDataSlug.FromName(script.Name)),
                    $"Runs the script '{script.Name}'",
                    """{"type":"object","properties":{}}""", ToolKind.Script, script.Id, "scripts"));
            }
        }
        return tools;
    }

    /// <summary>
    /// Runs the tool of that name among those the policy lists: a command through the bus, a script
    /// through <c>script.run</c> once the agent rules admit it. The caller acts on the "ai" surface.
    /// </summary>
    public async Task<ToolResult> InvokeAsync(string toolName, string argumentsJson, ToolPolicy policy, string callerId, CancellationToken ct = default)
    {
        var tool = (await GetToolsAsync(policy, ct)).FirstOrDefault(t => t.Name == toolName);
        if (tool?.UnderlyingId is null)
        {
            return ToolResult.Failure($"Unknown tool: {toolName}");
        }

        var context = new ShowContext
        {
            UserId = callerId,
            Username = callerId,
            Surface = AiVisibility.AgentSurface,
            ToolPolicy = policy,
        };
        Dictionary<string, object?> args;
        if (tool.Kind == ToolKind.Script)
        {
            var script = await _scripts.GetAsync(tool.UnderlyingId);
            if (script is null) return ToolResult.Failure($"Unknown tool: {toolName}");
            if (AiVisibility.DenyScriptRun(context, script) is { } denied) return ToolResult.Failure(denied);
            args = new Dictionary<string, object?> { ["scriptId"] = script.Id };
            return ToResult(await _bus.ExecuteAsync("script.run", args, context, ct));
        }

        try
        {
            args = string.IsNullOrWhiteSpace(argumentsJson)
                ? new Dictionary<string, object?>()
                : JsonSerializer.Deserialize<Dictionary<string, object?>>(argumentsJson) ?? new Dictionary<string, object?>();
        }
        catch (JsonException ex)
        {
            return ToolResult.Failure($"Arguments are not a JSON object: {ex.Message}");
        }
        return ToResult(await _bus.ExecuteAsync(tool.UnderlyingId, args, context, ct));
    }

    private static ToolResult ToResult(CommandResult result) => result.Success
        ? ToolResult.Success(JsonSerializer.Serialize(result.Data ?? new { ok = true }))
        : ToolResult.Failure(result.Error ?? "Command failed");

    /// <summary>Model tool names allow letters, digits, '_' and '-': every other character becomes '_'.</summary>
    private static string ToolName(string id) => InvalidToolNameChars().Replace(id, "_");

    /// <summary>A JSON schema object built from the command's argument definitions.</summary>
    private static string Schema(List<CommandArgDef>? args)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var arg in args ?? [])
        {
            var property = new JsonObject
            {
                ["type"] = arg.Type switch { "number" or "rotary" => "number", "bool" or "boolean" => "boolean", _ => "string" },
            };
            property["description"] = arg.Tooltip ?? CommandArgDisplay.FieldTitle(arg.Label, arg.Key);
            if (arg.Options is { Count: > 0 } options) property["enum"] = new JsonArray(options.Select(o => (JsonNode)o.Value).ToArray());
            properties[arg.Key] = property;
            if (arg.Required) required.Add(arg.Key);
        }
        var schema = new JsonObject { ["type"] = "object", ["properties"] = properties };
        if (required.Count > 0) schema["required"] = required;
        return schema.ToJsonString();
    }

    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex InvalidToolNameChars();
}
