/*
 * Offers a chat model a fixed set of six file tools over one workspace's source tree. Definitions
 * gives the model each tool's name, description and JSON argument schema. InvokeAsync takes a tool
 * name and its raw JSON arguments, runs the matching PluginWorkspaceService call and wraps the
 * outcome in a ToolResult. Outputs are small anonymous objects serialized as web-style JSON. Bad
 * JSON, missing arguments and the filtered workspace, IO and access exceptions come back as
 * failures carrying the exception message rather than being thrown. The only state is the injected
 * workspace service, so calls do not depend on each other.
 */
using System.Text.Json;
using TelreLia.Core.Ai;
using TelreLia.Plugins;

namespace TelreLia.Api.Ai;

/// <summary>
/// The tools a plugin-builder chat gives its model, each acting on one workspace's
/// <c>src/</c> tree through <see cref="PluginWorkspaceService"/>: list, read, write, rename and
/// delete files, and validate the tree as an install would.
/// </summary>
public sealed class PluginBuilderTools
{
    /// <summary>
    /// Tag stamped by Define onto every definition, so all six tools share it.
    /// </summary>
    private const string Module = "plugin-builder";

    /// <summary>
    /// Web defaults give camelCase property names when the output objects are serialized.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly PluginWorkspaceService _workspaces;

    public PluginBuilderTools(PluginWorkspaceService workspaces)
    {
        _workspaces = workspaces;
    }

    /// <summary>The builder tools as the model sees them.</summary>
    public IReadOnlyList<ToolDefinition> Definitions { get; } =
    [
        Define("list_files", "Lists every file and folder of the plugin's source tree (paths relative to the tree root).",
            """{"type":"object","properties":{}}"""),
        Define("read_file", "Reads a text file of the plugin's source tree.",
            """{"type":"object","properties":{"path":{"type":"string","description":"Path relative to the tree root, e.g. main.lua"}},"required":["path"]}"""),
        Define("write_file", "Creates or replaces a text file of the plugin's source tree with the given content.",
            """{"type":"object","properties":{"path":{"type":"string","description":"Path relative to the tree root"},"content":{"type":"string","description":"The whole new file content"}},"required":["path","content"]}"""),
        Define("rename_file", "Renames or moves a file or folder of the plugin's source tree.",
            """{"type":"object","properties":{"from":{"type":"string"},"to":{"type":"string"}},"required":["from","to"]}"""),
        Define("delete_file", "Deletes a file or folder of the plugin's source tree.",
            """{"type":"object","properties":{"path":{"type":"string"}},"required":["path"]}"""),
        Define("validate", "Checks the plugin's source tree as installing it would and lists the errors (none when it is valid).",
            """{"type":"object","properties":{}}"""),
    ];

    /// <summary>Runs the tool <paramref name="name"/> with its JSON arguments on the workspace.</summary>
    public async Task<ToolResult> InvokeAsync(string workspaceId, string name, string argsJson, CancellationToken ct = default)
    {
        try
        {
            // Blank arguments become "{}", so list_files and validate work when the model sends
            // nothing. The document is disposed when the method returns, so root is only valid
            // inside this call.
            using var args = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            var root = args.RootElement;
            // The switch compares names exactly and case-sensitively.
            switch (name)
            {
                case "list_files":
                    return Ok(new { files = _workspaces.ListFiles(workspaceId) });
                case "read_file":
                {
                    var path = Required(root, "path");
                    // A null path is reported as a missing file; otherwise the file is read
                    // straight from disk at the returned full path.
                    var full = _workspaces.GetFilePath(workspaceId, path);
                    return full is null
                        ? ToolResult.Failure($"'{path}' does not exist in the workspace")
                        : Ok(new { path, content = await File.ReadAllTextAsync(full, ct) });
                }
                case "write_file":
                {
                    var path = Required(root, "path");
                    // Required only checks that content is a JSON string, so an empty string is
                    // passed on as the new content.
                    _workspaces.WriteTextFile(workspaceId, path, Required(root, "content"));
                    return Ok(new { written = path });
                }
                case "rename_file":
                {
                    var from = Required(root, "from");
                    var to = Required(root, "to");
                    _workspaces.Rename(workspaceId, from, to);
                    // For example, renaming a.lua to lib/a.lua answers
                    // {"renamed":"a.lua","to":"lib/a.lua"}.
                    return Ok(new { renamed = from, to });
                }
                case "delete_file":
                {
                    var path = Required(root, "path");
                    _workspaces.DeleteFile(workspaceId, path);
                    return Ok(new { deleted = path });
                }
                case "validate":
                {
                    var errors = await _workspaces.ValidateAsync(workspaceId, ct);
                    // valid is derived from the list: no errors gives {"valid":true,"errors":[]},
                    // and any error makes it false.
                    return Ok(new { valid = errors.Count == 0, errors });
                }
                default:
                    // An unknown tool name is a failed result, not an exception.
                    return ToolResult.Failure($"unknown tool '{name}'");
            }
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or IOException
                                       or PluginWorkspaceRuleException or PluginWorkspaceNotFoundException
                                       or UnauthorizedAccessException)
        {
            // Only the filtered exception types become failures; others, including
            // OperationCanceledException from ct, propagate to the caller.
            return ToolResult.Failure(ex.Message);
        }
    }

    private static ToolDefinition Define(string name, string description, string schema) =>
        new(name, description, schema, ToolKind.Builder, null, Module);

    private static ToolResult Ok(object output) => ToolResult.Success(JsonSerializer.Serialize(output, JsonOpts));

    /// <summary>
    /// Throws unless args is an object holding key as a JSON string. For example, {"path":5} or a
    /// root of [] both throw "'path' is required", and InvokeAsync turns that into a failure.
    /// </summary>
    private static string Required(JsonElement args, string key) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new ArgumentException($"'{key}' is required");
}
