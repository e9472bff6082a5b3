/*
 * Turns one Resolume clip JSON payload into a ResolumeClipState, reading the name, connected
 * state, transport position, duration, play direction, their parameter ids and the thumbnail path.
 * Any property that is missing or of the wrong JSON kind keeps its default, so a partial payload
 * still yields a state. The string overload parses the text and hands the root to the element
 * overload, turning any exception from either step into null.
 */
using System.Text.Json;

namespace TelreLia.Io.Resolume;

public record ResolumeThumbnail(byte[] Data, string ContentType);

/// <summary>
/// Result of reading live clip data from the Resolume REST API.
/// <para>Use <see cref="Reachable"/> to distinguish "Resolume answered" from "Resolume is unreachable right now".</para>
/// </summary>
public readonly record struct ResolumeClipReadResult(bool Reachable, ResolumeClipState? State, double RoundTripMs = 0);

public static class ResolumeClipParser
{
    /// <summary>
    /// Because the catch also wraps the element overload, malformed JSON, a non-object root and a
    /// number that GetInt64 rejects all come back as the same null.
    /// </summary>
    public static ResolumeClipState? Parse(string json)
    {
        try
        {
            // The document is disposed on return; that is harmless because the returned state
            // holds only extracted strings, numbers and enums, not JsonElements.
            using var doc = JsonDocument.Parse(json);
            return Parse(doc.RootElement);
        }
        catch
        {
            return null;
        }
    }

    public static ResolumeClipState? Parse(JsonElement root)
    {
        // An array or literal root gives null, while an object lacking every expected property
        // still gives a state filled with defaults.
        if (root.ValueKind != JsonValueKind.Object)
            return null;

        // Name and connected use the wrapped parameter shape read by GetStringValue; a missing
        // name becomes an empty string rather than null.
        var name = GetStringValue(root, "name") ?? string.Empty;
        var connected = ClipConnectedStateParser.Parse(GetStringValue(root, "connected"));

        // These defaults (zero, Unknown) are what callers see whenever the transport block or one
        // of its parts is absent.
        double positionMs = 0;
        double durationMs = 0;
        long positionParameterId = 0;
        ClipPlayDirection playDirection = ClipPlayDirection.Unknown;
        long playDirectionId = 0;
        if (root.TryGetProperty("transport", out var transport) && transport.ValueKind == JsonValueKind.Object)
        {
            if (transport.TryGetProperty("position", out var position) && position.ValueKind == JsonValueKind.Object)
            {
                // For example, position {"value": 1500, "max": 60000, "id": 7} gives PositionMs
                // 1500, DurationMs 60000 and PositionParameterId 7.
                if (position.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number)
                    positionMs = value.GetDouble();
                if (position.TryGetProperty("max", out var max) && max.ValueKind == JsonValueKind.Number)
                    durationMs = max.GetDouble();
                // GetInt64 throws on a fractional or out-of-range number; through the string
                // overload that becomes a null result.
                if (position.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number)
                    positionParameterId = id.GetInt64();
            }
            // Play direction lives at transport.controls.playdirection; its parameter id is kept as well.
            if (transport.TryGetProperty("controls", out var transportControls) &&
                transportControls.ValueKind == JsonValueKind.Object &&
                transportControls.TryGetProperty("playdirection", out var direction) &&
                direction.ValueKind == JsonValueKind.Object)
            {
                if (direction.TryGetProperty("value", out var dirValue) && dirValue.ValueKind == JsonValueKind.String)
                    playDirection = ClipPlayDirectionParser.Parse(dirValue.GetString());
                if (direction.TryGetProperty("id", out var dirId) && dirId.ValueKind == JsonValueKind.Number)
                    playDirectionId = dirId.GetInt64();
            }
        }

        // Unlike name and connected, the thumbnail path is a plain string directly under
        // thumbnail.path, not wrapped in a value object.
        string? thumbnailPath = null;
        if (root.TryGetProperty("thumbnail", out var thumbnail) && thumbnail.ValueKind == JsonValueKind.Object &&
            thumbnail.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String)
            thumbnailPath = path.GetString();

        return new ResolumeClipState
        {
            Name = name,
            Connected = connected,
            PositionMs = positionMs,
            DurationMs = durationMs,
            PositionParameterId = positionParameterId,
            ThumbnailPath = thumbnailPath,
            PlayDirection = playDirection,
            PlayDirectionParameterId = playDirectionId,
        };
    }

    /// <summary>
    /// Returns parent[propertyName].value only when the property is an object and its value a
    /// string, so {"name":{"value":"Intro"}} gives "Intro" but {"name":"Intro"} gives null.
    /// </summary>
    static string? GetStringValue(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var obj) || obj.ValueKind != JsonValueKind.Object)
            return null;
        return obj.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.String
            ? val.GetString()
            : null;
    }
}
