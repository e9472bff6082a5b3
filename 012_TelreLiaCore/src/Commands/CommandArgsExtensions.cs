/*
 * Reads typed values from a command's argument dictionary, whose entries may be typed objects or
 * JsonElement values left over from JSON deserialization. Get<T> returns the default for a missing
 * or null entry and returns the value as is when it is already a T. Otherwise it converts a
 * JsonElement according to the target type, or uses Convert.ChangeType for other values. Any
 * conversion failure yields the default instead of throwing. The GetString, GetInt, GetByte,
 * GetBool and GetFloat helpers fix T and supply a default.
 */
using System.Text.Json;

namespace TelreLia.Core.Commands;

public static class CommandArgsExtensions
{
    public static T? Get<T>(this Dictionary<string, object> args, string key, T? defaultValue = default)
    {
        // A key whose value is null is treated like a missing key.
        if (!args.TryGetValue(key, out var value) || value == null) return defaultValue;
        if (value is T t) return t;
        
        if (value is JsonElement element)
        {
            try
            {
                var type = typeof(T);
                // Nullable targets share these branches. For example, a number element 42 read as
                // int? returns 42, while a string element "42" makes GetInt32 throw, so the catch
                // returns the default.
                if (type == typeof(int) || type == typeof(int?)) return (T)(object)element.GetInt32();
                if (type == typeof(long) || type == typeof(long?)) return (T)(object)element.GetInt64();
                if (type == typeof(double) || type == typeof(double?)) return (T)(object)element.GetDouble();
                if (type == typeof(float) || type == typeof(float?)) return (T)(object)(float)element.GetDouble();
                if (type == typeof(bool) || type == typeof(bool?)) return (T)(object)element.GetBoolean();
                if (type == typeof(string))
                {
                    // Optional text fields may arrive as JSON null; those fall back to the caller's default.
                    var str = element.ValueKind switch
                    {
                        JsonValueKind.String => element.GetString() ?? "",
                        JsonValueKind.Undefined or JsonValueKind.Null => defaultValue?.ToString() ?? "",
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        _ => element.ToString()
                    };
                    return (T)(object)str;
                }
                if (type == typeof(byte) || type == typeof(byte?)) return (T)(object)(byte)element.GetInt32();
                
                // Any other T is deserialized from the element's raw JSON text.
                return JsonSerializer.Deserialize<T>(element.GetRawText());
            }
            catch
            {
                return defaultValue;
            }
        }

        try
        {
            // Values that are not JSON, for example the string "5" read as int, go through
            // Convert.ChangeType.
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            return defaultValue;
        }
    }
    
    /// <summary>
    /// A missing key, a null entry or a JSON null all return defaultValue, which the signature
    /// keeps non-null.
    /// </summary>
    public static string GetString(this Dictionary<string, object> args, string key, string defaultValue = "") => 
        args.Get(key, defaultValue)!;
        
    public static int GetInt(this Dictionary<string, object> args, string key, int defaultValue = 0) => 
        args.Get(key, defaultValue);
        
    public static byte GetByte(this Dictionary<string, object> args, string key, byte defaultValue = 0) => 
        args.Get(key, defaultValue);
        
    public static bool GetBool(this Dictionary<string, object> args, string key, bool defaultValue = false) => 
        args.Get(key, defaultValue);
        
    public static float GetFloat(this Dictionary<string, object> args, string key, float defaultValue = 0f) => 
        args.Get(key, defaultValue);
}
