/*
 * Converts values between CLR objects, MoonSharp DynValues and System.Text.Json data in both
 * directions. ToDynValue tries a fixed order of type checks and falls back to a JSON round trip,
 * and only after that to MoonSharp's own object wrapping. FromDynValue and TableToDictionary go
 * the other way, turning Lua tables into string-keyed dictionaries. ToJsonFriendly then rebuilds
 * lists from those dictionaries before JSON serialisation, because a Lua table does not record
 * whether it was an array. Binary data crosses as strings holding one character per byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Serialization.Json;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Conversions between CLR values, MoonSharp <see cref="DynValue"/>s, and JSON.
/// </summary>
public static class LuaMarshal
{
    /// <summary>
    /// String key that marks an empty Lua array when a table is projected into a .NET
    /// dictionary. <see cref="ToJsonFriendly"/> maps a dictionary holding only this key
    /// to an empty list.
    /// </summary>
    public const string EmptyArrayMarkerKey = "__evlavel_empty_array__";

    /// <summary>
    /// Bytes → Lua binary string: one character per byte (the <c>0..255</c> codepoint invariant).
    /// </summary>
    public static string BytesToLuaString(ReadOnlySpan<byte> bytes)
    {
        // An empty span returns early without allocating a char array.
        if (bytes.IsEmpty)
        {
            return string.Empty;
        }

        var chars = new char[bytes.Length];
        for (var i = 0; i < bytes.Length; i++)
        {
            // Each byte becomes the character with the same code, so 0xFF becomes U+00FF and the
            // string length equals the byte count.
            chars[i] = (char)bytes[i];
        }

        return new string(chars);
    }

    /// <summary>
    /// Lua (binary) string → bytes. Every character must be a <c>0..255</c> byte — build strings
    /// with <c>string.char</c>; any other character raises a script error.
    /// </summary>
    public static byte[] LuaStringToBytes(string s)
    {
        var bytes = new byte[s.Length];
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // The reported position is 1-based, as in Lua; a character U+0100 at index 0 is
            // reported at position 1.
            if (c > 0xFF)
            {
                throw new ScriptRuntimeException(
                    $"binary string contains a non-byte character " +
                    $"(U+{(int)c:X4} at position {i + 1}); " +
                    $"build binary payloads with string.char(0..255)");
            }

            bytes[i] = (byte)c;
        }

        return bytes;
    }

    /// <summary>
    /// Nested JSON is walked recursively, so the whole tree is copied into fresh Lua tables.
    /// </summary>
    public static DynValue JsonElementToDynValue(
        Script script, JsonElement element, bool nullAsJsonNull = false)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var table = new Table(script);
                foreach (var prop in element.EnumerateObject())
                {
                    table.Set(prop.Name, JsonElementToDynValue(script, prop.Value, nullAsJsonNull));
                }

                return DynValue.NewTable(table);

            case JsonValueKind.Array:
                var arr = new Table(script);
                var idx = 1;
                foreach (var item in element.EnumerateArray())
                {
                    // Arrays are stored at 1-based integer keys, so a JSON array of three items
                    // fills keys 1 to 3.
                    arr.Set(idx++, JsonElementToDynValue(script, item, nullAsJsonNull));
                }

                return DynValue.NewTable(arr);

            case JsonValueKind.String:
                return DynValue.NewString(element.GetString());

            case JsonValueKind.Number:
                // Every JSON number becomes a double, whether it was written as an integer or not.
                return DynValue.NewNumber(element.GetDouble());

            case JsonValueKind.True:
                return DynValue.True;

            case JsonValueKind.False:
                return DynValue.False;

            default:
                // JSON null becomes nil unless the caller asks for the JsonNull marker.
                return nullAsJsonNull ? JsonNull.Create() : DynValue.Nil;
        }
    }

    /// <summary>
    /// The order of checks matters: strings and byte arrays are enumerable, and dictionaries are
    /// enumerable too, so each must be matched before the general IEnumerable branch.
    /// </summary>
    public static DynValue ToDynValue(Script script, object? value)
    {
        if (value is null)
        {
            return DynValue.Nil;
        }

        if (value is DynValue dyn)
        {
            return dyn;
        }

        if (value is Closure closure)
        {
            return DynValue.NewClosure(closure);
        }

        if (value is Table table)
        {
            return DynValue.NewTable(table);
        }

        if (value is bool b)
        {
            return DynValue.NewBoolean(b);
        }

        if (value is string s)
        {
            return DynValue.NewString(s);
        }

        if (value is byte[] bytes)
        {
            // .NET byte arrays cross as real Lua binary strings (codepoint invariant).
            return DynValue.NewString(BytesToLuaString(bytes));
        }

        if (value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal)
        {
            // All numeric types are widened to double, because Lua numbers here are doubles.
            return DynValue.NewNumber(Convert.ToDouble(value));
        }

        if (value is JsonElement je)
        {
            return JsonElementToDynValue(script, je);
        }

        if (value is JsonDocument jd)
        {
            return JsonElementToDynValue(script, jd.RootElement);
        }

        if (value is JsonNode node)
        {
            // A JsonNode is first turned into a JsonElement so it can share the element
            // conversion.
            return JsonElementToDynValue(script, node.Deserialize<JsonElement>());
        }

        if (value is IReadOnlyDictionary<string, object?> roDict)
        {
            var t = new Table(script);
            foreach (var (k, v) in roDict)
            {
                t[k] = ToDynValue(script, v);
            }

            return DynValue.NewTable(t);
        }

        // Keys are stored by their ToString text; an entry whose key is null or yields null text
        // is left out.
        if (value is IDictionary dict)
        {
            var t = new Table(script);
            foreach (DictionaryEntry entry in dict)
            {
                if (entry.Key?.ToString() is { } keyStr)
                {
                    t[keyStr] = ToDynValue(script, entry.Value);
                }
            }

            return DynValue.NewTable(t);
        }

        if (value is IEnumerable enumerable)
        {
            var t = new Table(script);
            var i = 1;
            foreach (var item in enumerable)
            {
                t[i++] = ToDynValue(script, item);
            }

            return DynValue.NewTable(t);
        }

        // Reached only for objects that match none of the known shapes above.
        if (TryClrObjectToDynValueViaJson(script, value, out var fromJson))
        {
            return fromJson;
        }

        // Used only when the JSON round trip failed, so Lua receives MoonSharp's own wrapping of
        // the object.
        return DynValue.FromObject(script, value);
    }

    /// <summary>
    /// A null naming policy keeps CLR property names unchanged as Lua table keys.
    /// </summary>
    private static readonly JsonSerializerOptions s_clrToLuaJson = new()
    {
        PropertyNamingPolicy = null
    };

    /// <summary>
    /// Round-trips CLR objects through JSON so Lua sees tables instead of userdata proxies.
    /// </summary>
    private static bool TryClrObjectToDynValueViaJson(Script script, object value, out DynValue dyn)
    {
        try
        {
            // Serialising with the runtime type includes the properties of derived types, not only
            // those of the declared type.
            var element = JsonSerializer.SerializeToElement(
                value, value.GetType(), s_clrToLuaJson);
            dyn = JsonElementToDynValue(script, element);
            return true;
        }
        catch (NotSupportedException)
        {
            dyn = DynValue.Nil;
            return false;
        }
        catch (JsonException)
        {
            dyn = DynValue.Nil;
            return false;
        }
    }

    /// <summary>
    /// Tables become string-keyed dictionaries, tuples become object arrays, and the JsonNull
    /// marker becomes null like nil. Any other type goes through MoonSharp's ToObject.
    /// </summary>
    public static object? FromDynValue(DynValue value) =>
        value.Type switch
        {
            DataType.Nil or DataType.Void => null,
            DataType.Boolean => value.Boolean,
            DataType.Number => value.Number,
            DataType.String => value.String,
            DataType.Table => TableToDictionary(value.Table),
            DataType.Tuple => value.Tuple.Select(FromDynValue).ToArray(),
            DataType.UserData when JsonNull.IsJsonNull(value) => null,
            _ => value.ToObject<object>()
        };

    /// <summary>
    /// Normalises a CLR value that may have round-tripped through Lua tables (which lose CLR
    /// list-vs-dictionary distinction) back to a shape System.Text.Json can serialise cleanly.
    /// Converts dictionaries whose keys are the string representation of 1..n into
    /// <see cref="List{object}"/>, and maps a dictionary holding only
    /// <see cref="EmptyArrayMarkerKey"/> to an empty list.
    /// </summary>
    public static object? ToJsonFriendly(object? value)
    {
        // Only a Dictionary<string, object?> is reshaped; lists and other values are returned
        // unchanged and are not searched for nested dictionaries.
        if (value is not Dictionary<string, object?> d)
        {
            return value;
        }

        if (d.Count == 1 &&
            d.ContainsKey(EmptyArrayMarkerKey))
        {
            return new List<object?>();
        }

        // An empty dictionary skips the list check and stays an empty object.
        if (d.Count > 0)
        {
            var allIntKeys = true;
            foreach (var key in d.Keys)
            {
                // Every key must parse to an integer from 1 to the entry count. For example,
                // {"1":a, "3":b} fails because 3 is greater than 2.
                if (!int.TryParse(
                        key,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var n) ||
                    n < 1 ||
                    n > d.Count)
                {
                    allIntKeys = false;
                    break;
                }
            }

            if (allIntKeys)
            {
                var list = new List<object?>(d.Count);
                // This second pass catches keys that parse but are not in canonical form. With
                // {"01":a, "1":b} the first pass accepts both keys, but "2" is absent, so the
                // result stays a dictionary.
                for (var i = 1; i <= d.Count && allIntKeys; i++)
                {
                    var ks = i.ToString(CultureInfo.InvariantCulture);
                    if (d.TryGetValue(ks, out var item))
                    {
                        list.Add(ToJsonFriendly(item));
                    }
                    else
                    {
                        allIntKeys = false;
                    }
                }

                if (allIntKeys)
                {
                    return list;
                }
            }
        }

        // Non-list dictionaries are copied into a new dictionary whose values are normalised
        // recursively.
        var result = new Dictionary<string, object?>(d.Count);
        foreach (var (k, v) in d)
        {
            result[k] = ToJsonFriendly(v);
        }

        return result;
    }

    public static Dictionary<string, object?> TableToDictionary(Table table)
    {
        var result = new Dictionary<string, object?>();
        foreach (var pair in table.Pairs)
        {
            // Number keys are formatted with the invariant culture, so Lua index 1 becomes "1" and
            // 1.5 becomes "1.5", whatever the current culture.
            var key = pair.Key.Type == DataType.Number
                ? pair.Key.Number.ToString(CultureInfo.InvariantCulture)
                : pair.Key.CastToString();
            // Keys that do not cast to a string are dropped without an error.
            if (key is null)
            {
                continue;
            }

            // Values are converted recursively, so nested tables become nested dictionaries.
            result[key] = FromDynValue(pair.Value);
        }

        return result;
    }
}
