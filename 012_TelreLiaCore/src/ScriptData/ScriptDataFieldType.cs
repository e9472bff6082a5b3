/*
 * Lists six field types for script data collections, serialized to JSON by name rather than
 * number.
 */
using System.Text.Json.Serialization;

namespace TelreLia.Core.ScriptData;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScriptDataFieldType
{
    String,
    Number,
    Boolean,
    DateTime,
    StringList,
    Json
}
