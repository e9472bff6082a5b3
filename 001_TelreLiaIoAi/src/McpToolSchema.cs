namespace TelreLia.Io.Ai;

using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Core.Commands;

/// <summary>
/// Maps an MCP tool's input schema (JSON Schema) to CommandArgDef[], so a
/// tool's flat, top-level properties become generated command arguments
/// (label from property name, widget from the JSON type, default from the
/// schema's "default", tooltip from "description", enum → select options).
/// Nested objects/arrays are not expanded into sub-arguments — they become a
/// raw-JSON text field instead.
/// </summary>
public static class McpToolSchema
{
    public static List<CommandArgDef> ToCommandArgs(JsonNode? inputSchema)
    {
        var result = new List<CommandArgDef>();
        if (inputSchema is not JsonObject schema)
            return result;
        if (schema["properties"] is not JsonObject properties)
            return result;

        // Ordinal comparison matches property names exactly, as JSON keys are case-sensitive.
        var required = new HashSet<string>(StringComparer.Ordinal);
        if (schema["required"] is JsonArray requiredArray)
            foreach (var r in requiredArray)
            {
                // A non-string entry in "required" throws here rather than being skipped.
                var name = r?.GetValue<string>();
                if (name is not null) required.Add(name);
            }

        foreach (var (key, propNode) in properties)
        {
            // Properties whose schema is not an object, such as a bare true, are dropped.
            if (propNode is not JsonObject prop) continue;
            result.Add(ToArgDef(key, prop, required.Contains(key)));
        }
        return result;
    }

    private static CommandArgDef ToArgDef(string key, JsonObject prop, bool required)
    {
        // A property with only an "enum" and no "type" is treated as a string.
        var jsonType = (prop["type"] is JsonValue tv && tv.TryGetValue<string>(out var t) ? t : null)
            ?? (prop["enum"] is not null ? "string" : null);
        var description = prop["description"]?.GetValue<string>();
        var (uiType, tooltip) = MapType(jsonType, description);

        List<CommandArgOption>? options = null;
        // An enum overrides the mapped widget; an empty enum keeps the type-based widget. Null or
        // empty enum values are dropped, and non-string values use their JSON text, so 3 becomes
        // "3".
        if (prop["enum"] is JsonArray enumArray && enumArray.Count > 0)
        {
            options = enumArray
                .Select(v => v?.ToString())
                .Where(v => !string.IsNullOrEmpty(v))
                .Select(v => new CommandArgOption { Value = v! })
                .ToList();
            uiType = "select";
        }

        // String defaults are kept unquoted; other scalars use their JSON text, so true becomes
        // "true" and 2.5 becomes "2.5". Object or array defaults are ignored.
        string? defaultValue = prop["default"] is JsonValue dv
            ? (dv.TryGetValue<string>(out var s) ? s : dv.ToJsonString())
            : null;

        return new CommandArgDef
        {
            Key = key,
            Label = key,
            Type = uiType,
            Required = required,
            Default = defaultValue,
            Tooltip = tooltip,
            Options = options,
        };
    }

    /// <summary>
    /// JSON Schema type → (CommandArgDef.Type, optional tooltip hint). Unrecognized types
    /// degrade to "text"; container types (object/array) also get a note that the caller
    /// must supply raw JSON.
    /// </summary>
    private static (string Type, string? Tooltip) MapType(string? jsonType, string? description) => jsonType switch
    {
        "boolean" => ("toggle", description),
        "number" or "integer" => ("number", description),
        "string" => ("text", description),
        "object" or "array" => ("text", Combine(description, "Raw JSON for this parameter")),
        _ => ("text", description),
    };

    /// <summary>
    /// Yields "Path (Raw JSON for this parameter)", or just the note when the description is blank.
    /// </summary>
    private static string? Combine(string? description, string note)
        => string.IsNullOrWhiteSpace(description) ? note : $"{description} ({note})";
}
