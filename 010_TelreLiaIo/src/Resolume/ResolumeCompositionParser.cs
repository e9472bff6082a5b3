using System.Text.Json;

namespace TelreLia.Io.Resolume;

/// <summary>
/// Reads the composition document of GET /api/v1/composition: name, decks, layers with their clips, and
/// columns. Names and states are parameters of the form { "value": ... }.
/// </summary>
public static class ResolumeCompositionParser
{
    /// <summary>Malformed JSON or a non-object root gives null.</summary>
    public static ResolumeComposition? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            return new ResolumeComposition
            {
                Name = GetString(root, "name") ?? string.Empty,
                Decks = Items(root, "decks").Select((deck, i) => new ResolumeDeckInfo
                {
                    Index = i + 1,
                    Name = GetString(deck, "name") ?? string.Empty,
                    Selected = GetValue(deck, "selected")?.ValueKind == JsonValueKind.True,
                }).ToList(),
                Layers = Items(root, "layers").Select((layer, i) => new ResolumeLayerInfo
                {
                    Index = i + 1,
                    Name = GetString(layer, "name") ?? string.Empty,
                    Clips = Items(layer, "clips")
                        .Select(clip => ResolumeClipParser.Parse(clip) ?? new ResolumeClipState())
                        .ToList(),
                }).ToList(),
                Columns = Items(root, "columns").Select((column, i) => new ResolumeColumnInfo
                {
                    Index = i + 1,
                    Name = GetString(column, "name") ?? string.Empty,
                    Connected = ClipConnectedStateParser.Parse(GetString(column, "connected")),
                }).ToList(),
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }

    private static IEnumerable<JsonElement> Items(JsonElement parent, string propertyName) =>
        parent.TryGetProperty(propertyName, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().ToList()
            : Enumerable.Empty<JsonElement>();

    /// <summary>The "value" of a parameter object, or null when the parameter is absent.</summary>
    private static JsonElement? GetValue(JsonElement parent, string propertyName) =>
        parent.TryGetProperty(propertyName, out var param) && param.ValueKind == JsonValueKind.Object &&
        param.TryGetProperty("value", out var value)
            ? value
            : null;

    /// <summary>A parameter's string value, or null when absent or not a string.</summary>
    private static string? GetString(JsonElement parent, string propertyName) =>
        GetValue(parent, propertyName) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
}
