using System.Text.Json.Serialization;

namespace TelreLia.Io.Resolume;

/// <summary>Body of a parameter write: serialises as <c>{"value": ...}</c>.</summary>
internal sealed record ValueBody<T>([property: JsonPropertyName("value")] T Value);
