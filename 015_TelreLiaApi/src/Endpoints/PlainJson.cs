using System.Text.Json;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Turns values that came in as JSON (<see cref="JsonElement"/>) into plain values: objects into
/// string-keyed dictionaries, arrays into lists, numbers into doubles. Lua and the show database
/// take these; other values pass through.
/// </summary>
internal static class PlainJson
{
    /// <summary>The plain form of <paramref name="value"/>.</summary>
    public static object? From(object? value) => value switch
    {
        JsonElement element => FromElement(element),
        IReadOnlyDictionary<string, object?> map => Map(map),
        _ => value,
    };

    /// <summary>The plain form of each value of <paramref name="map"/>.</summary>
    public static Dictionary<string, object?> Map(IEnumerable<KeyValuePair<string, object?>> map)
        => map.ToDictionary(kv => kv.Key, kv => From(kv.Value));

    private static object? FromElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => FromElement(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(FromElement).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
