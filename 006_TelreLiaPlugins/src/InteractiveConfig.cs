using System.Globalization;
using System.Text.Json;
using System.Linq;

namespace TelreLia.Plugins;

/// <summary>
/// Projects a plugin's <c>endpointType.interactive.setupSchema</c> from the
/// interchange format: validates/coerces schema-driven config values and
/// round-trips them through the endpoint row's reserved
/// <c>iaConfig</c> <see cref="Dictionary{TKey,TValue}"/> property.
///
/// Keys match the canvas <c>setup.js</c> field keys
/// (<c>intervalSeconds</c>, <c>randomOrder</c>, <c>folderPath</c>,
/// <c>audioOutputs</c>) — spec examples that used other names are
/// illustrative only; the canvas schema is authoritative. This contract
/// speaks <em>logical</em> state; the SPA flattens it to the DOM and
/// back over the deviceApi bridge.
/// </summary>
public static class InteractiveConfig
{
    /// <summary>
    /// Reserved endpoint-properties key holding the flattened config JSON.
    /// The custom store maps it transparently like any other property.
    /// </summary>
    public const string ConfigProperty = "iaConfig";

    /// <summary>
    /// Reserved endpoint-properties key holding a script's declarative
    /// trigger definitions (a JSON array persisted by the script-triggers
    /// API), separate from <see cref="ConfigProperty"/> so each payload
    /// persists independently and round-trips back through the projector.
    /// </summary>
    public const string TriggersProperty = "iaTriggers";

    /// <summary>
    /// Reserved endpoint-properties key holding the projector's connection
    /// key (8 hex chars, disambiguator only). Server-generated on create
    /// and included in the editor bootstrap response; never rotated, never
    /// user-editable.
    /// </summary>
    public const string KeyProperty = "iaKey";

    /// <summary>
    /// Reserved endpoint-properties key holding the key-required toggle:
    /// when <c>"1"</c> a projector may only connect by entering
    /// <see cref="KeyProperty"/>; when absent/<c>"0"</c> (the default) it
    /// auto-claims. Settable in <c>setupSchema</c> (canvas handles it as a
    /// checkbox).
    /// </summary>
    public const string KeyRequiredProperty = "iaKeyRequired";

    /// <summary>
    /// Reserved endpoint-properties key holding the per-Endpoint toggle
    /// reserving the script's durable Globals (<c>iaPersistState</c>,
    /// shipped v11.5). When "1", the server persists non-default scalar
    /// game state to <c>{showDir}/plugin-state/{endpointId}.json</c>
    /// (debounced, atomic) and restores it on load — it survives server
    /// and canvas restarts, so a board quick-add restarts a game where it
    /// left off. Default OFF: existing and new Endpoints keep the ephemeral
    /// "restarts when the canvas reloads" behaviour until opted in. Managed
    /// by the connected canvas (a card-header toggle in v11.4+; the
    /// setup.js setup form now mirrors its staged value), never via
    /// setupSchema.
    /// </summary>
    public const string PersistStateProperty = "iaPersistState";

    /// <summary>
    /// Reserved endpoint-properties key holding an Interactive Application
    /// folder's SMB password, persisted as a <c>password://</c>
    /// secret reference rather than plaintext (never user-editable; the API
    /// never echoes its value to the canvas).
    /// </summary>
    public const string FolderPasswordProperty = "iaFolderPassword";

    /// <summary>
    /// Defaults for every field of <paramref name="interactive"/>, including
    /// nested list item fields.
    /// </summary>
    public static Dictionary<string, object?> BuildDefaults(PluginInteractiveDef interactive)
    {
        var defaults = new Dictionary<string, object?>();
        foreach (var field in interactive.SetupSchema)
        {
            // Fields with no default are coerced from null, so every key still gets a typed value,
            // such as 0, false, "" or an empty list.
            defaults[field.Key] = CoerceField(field, field.Default.HasValue ? FromJson(field.Default.Value) : null);
        }
        return defaults;
    }

    /// <summary>
    /// Merge <paramref name="incoming"/> over <paramref name="current"/> (or
    /// over schema defaults when <paramref name="current"/> is
    /// <c>null</c>), coerce every schema-declared field type, and drop keys
    /// the schema does not declare (so stale config keys do not linger
    /// forever in authored data).
    /// </summary>
    public static Dictionary<string, object?> Merge(
        PluginInteractiveDef interactive,
        IReadOnlyDictionary<string, object?>? current,
        IReadOnlyDictionary<string, object?> incoming)
    {
        var merged = new Dictionary<string, object?>();
        foreach (var field in interactive.SetupSchema)
        {
            object? value;
            // Precedence is incoming, then current, then schema default; an incoming key that is
            // explicitly null still wins and is coerced to its type's empty value.
            if (incoming.TryGetValue(field.Key, out var inValue))
            {
                value = inValue;
            }
            else if (current is not null && current.TryGetValue(field.Key, out var cur))
            {
                value = cur;
            }
            else
            {
                value = field.Default.HasValue ? FromJson(field.Default.Value) : null;
            }
            merged[field.Key] = CoerceField(field, value);
        }
        return merged;
    }

    /// <summary>
    /// Parse the persisted <c>iaConfig</c> JSON (invalid → defaults) and
    /// re-project it through the schema so the result is always fully
    /// populated and schema-coerced.
    /// </summary>
    public static Dictionary<string, object?> Parse(PluginInteractiveDef interactive, string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return BuildDefaults(interactive);
        }

        try
        {
            // Key lookup is case-insensitive only for typed properties; this dictionary keeps keys
            // as stored, so Merge matches schema keys exactly.
            var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, JsonOpts);
            if (raw is null)
            {
                return BuildDefaults(interactive);
            }
            // Values are turned into plain CLR types first because the coercers match on double,
            // bool, string, List and Dictionary, not JsonElement.
            var converted = raw.ToDictionary(kv => kv.Key, kv => FromJson(kv.Value));
            return Merge(interactive, null, converted);
        }
        catch (JsonException)
        {
            return BuildDefaults(interactive);
        }
    }

    public static string Serialize(IReadOnlyDictionary<string, object?> config) =>
        JsonSerializer.Serialize(config);

    public static object? FromJson(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => FromJson(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(FromJson).ToList(),
        _ => element.GetRawText(),
    };

    private static object? CoerceField(InteractiveSetupField field, object? value) => field.Type switch
    {
        "number" => CoerceNumber(value, field.Min, field.Max),
        "toggle" => CoerceBool(value),
        "select" => CoerceSelect(field, value),
        "list" => CoerceList(field, value),
        "audioOutputs" => CoerceStringArray(value),
        "networkStorage" => value as string ?? value?.ToString() ?? "",
        _ => value switch
        {
            null => "",
            string s => s,
            bool b => b ? "true" : "false",
            IConvertible c => c.ToString(CultureInfo.InvariantCulture),
            _ => "",
        },
    };

    private static double CoerceNumber(object? value, double? min, double? max)
    {
        static double SafeToDouble(IConvertible r)
        {
            // Conversion overflow or a format failure becomes 0 instead of aborting the whole
            // merge.
            try { return r.ToDouble(CultureInfo.InvariantCulture); } catch { return 0.0; }
        }

        var number = value switch
        {
            double d => d,
            bool b => b ? 1.0 : 0.0,
            string s when double.TryParse(s, CultureInfo.InvariantCulture, out var d) => d,
            IConvertible convertible => SafeToDouble(convertible),
            _ => 0.0,
        };
        if (min.HasValue && number < min.Value)
        {
            number = min.Value;
        }
        if (max.HasValue && number > max.Value)
        {
            number = max.Value;
        }
        return number;
    }

    private static bool CoerceBool(object? value) => value switch
    {
        bool b => b,
        double d => d != 0,
        string s => s is "true" or "1" or "on" or "yes",
        _ => false,
    };

    private static string CoerceSelect(InteractiveSetupField field, object? value)
    {
        string? s = value as string;
        if (value is not string)
        {
            s = value?.ToString() ?? "";
        }

        var stringValue = s;
        // An unknown value falls back to the first option; an empty options list accepts any
        // string.
        if (field.Options is { Count: > 0 } && !field.Options.Contains(stringValue))
        {
            return field.Options[0];
        }
        return stringValue;
    }

    private static List<object?> CoerceStringArray(object? value)
    {
        if (value is not List<object?> list)
        {
            return new List<object?>();
        }
        return list.Where(v => v is string { Length: > 0 }).ToList();
    }

    private static List<object?> CoerceList(InteractiveSetupField field, object? value)
    {
        // Lists without item fields behave as a single "text" column.
        var itemFields = field.ItemFields is { Count: > 0 }
            ? field.ItemFields
            : new List<InteractiveSetupField> { new() { Key = "text", Label = "Text", Type = "text" } };
        var result = new List<object?>();
        if (value is not List<object?> items)
        {
            return result;
        }

        foreach (var item in items)
        {
            if (item is not Dictionary<string, object?> row)
            {
                continue;
            }
            var normalized = new Dictionary<string, object?>
            {
                ["id"] = row.TryGetValue("id", out var id) && id is string s && s.Length > 0
                    ? s
                    : Guid.NewGuid().ToString("N")[..8],
                ["enabled"] = !row.TryGetValue("enabled", out var enabled) || CoerceBool(enabled),
            };
            foreach (var sub in itemFields)
            {
                // A missing sub-key leaves subValue null, which coerces to the field's empty
                // value.
                row.TryGetValue(sub.Key, out var subValue);
                normalized[sub.Key] = CoerceField(sub, subValue);
            }
            result.Add(normalized);
        }
        return result;
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
