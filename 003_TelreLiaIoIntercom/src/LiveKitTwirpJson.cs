/*
 * Decodes LiveKit RoomService list responses from Twirp protojson into room and participant
 * records. Both public parsers treat blank input as an empty object, return an empty list when the
 * array is missing, and skip entries that lack a name or identity. Every field read goes through
 * TryGet, which matches a key case-insensitively under its given name or its snake_case form. The
 * typed getters fall back to 0, false, null or the proto zero enum rather than throwing; text that
 * is not valid JSON makes JsonDocument.Parse throw.
 */
using System.Text.Json;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Protojson decoding to <see cref="LiveKitRoomServiceClient"/> records, for the slices
/// of the RoomService schema we read. protojson may spell fields with either lowerCamelCase
/// (<c>numParticipants</c>) or their proto snake_case (<c>num_participants</c>) and emit enums
/// either way, so every lookup tries both spellings and numeric-or-name enums parse either way.
/// </summary>
public static class LiveKitTwirpJson
{
    /// <summary>Parses <c>ListRoomsResponse</c>, for example <c>{"rooms":[{"name":"r","numParticipants":2}]}</c>.</summary>
    public static IReadOnlyList<LiveKitRoomServiceClient.RoomInfo> ParseRooms(string json)
    {
        using var doc = ParseDoc(json);
        if (!TryGet(doc.RootElement, "rooms", out var rooms) || rooms.ValueKind != JsonValueKind.Array)
            return [];
        List<LiveKitRoomServiceClient.RoomInfo> list = [];
        foreach (var room in rooms.EnumerateArray())
        {
            var name = GetString(room, "name") ?? "";
            if (name.Length == 0)
                continue; // a Room without a name is unaddressable — skip rather than fail the call
            // The participant count comes from numParticipants or num_participants, and is 0 when
            // the field is absent or unreadable.
            list.Add(new LiveKitRoomServiceClient.RoomInfo(name, GetInt(room, "numParticipants", "num_participants")));
        }
        return list;
    }

    /// <summary>
    /// Parses <c>ListParticipantsResponse</c>, for example
    /// <c>{"participants":[{"identity":"i","attributes":{"k":"v"},"permission":{...},
    /// "tracks":[{...}],"state":"ACTIVE"}]}</c>; absent optional fields are protojson
    /// default-value omission.
    /// </summary>
    public static IReadOnlyList<LiveKitRoomServiceClient.ParticipantInfo> ParseParticipants(string json)
    {
        using var doc = ParseDoc(json);
        if (!TryGet(doc.RootElement, "participants", out var participants)
            || participants.ValueKind != JsonValueKind.Array)
            return [];
        List<LiveKitRoomServiceClient.ParticipantInfo> list = [];
        foreach (var p in participants.EnumerateArray())
        {
            var identity = GetString(p, "identity") ?? "";
            if (identity.Length == 0)
                continue; // a participant without an identity is skipped
            // Absent fields map to a null name, attributes, permission and tracks, and to state 0,
            // which is JOINING in the table below.
            list.Add(new LiveKitRoomServiceClient.ParticipantInfo(
                identity,
                GetString(p, "name"),
                GetStringMap(p, "attributes"),
                GetPermission(p),
                GetTracks(p),
                GetEnum(p, "state", ParticipantState)));
        }
        return list;
    }

    /// <summary>
    /// Null or whitespace input parses as {}; any other text that is not valid JSON makes
    /// JsonDocument.Parse throw JsonException.
    /// </summary>
    private static JsonDocument ParseDoc(string json) =>
        JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);

    private static LiveKitRoomServiceClient.ParticipantPermission? GetPermission(JsonElement p)
    {
        // A missing permission object gives null, unlike a present object with missing flags.
        if (!TryGet(p, "permission", out var perm) || perm.ValueKind != JsonValueKind.Object)
            return null;
        // A missing canPublish/canSubscribe is treated as true.
        return new LiveKitRoomServiceClient.ParticipantPermission(
            GetBool(perm, "canPublish", "can_publish", defaultValue: true),
            GetBool(perm, "canSubscribe", "can_subscribe", defaultValue: true));
    }

    private static List<LiveKitRoomServiceClient.TrackInfo>? GetTracks(JsonElement p)
    {
        // A missing tracks key gives null, while an empty array gives an empty list.
        if (!TryGet(p, "tracks", out var tracks) || tracks.ValueKind != JsonValueKind.Array)
            return null;
        List<LiveKitRoomServiceClient.TrackInfo> list = [];
        foreach (var t in tracks.EnumerateArray())
        {
            // Negative width or height is clamped to 0 before the uint cast; a missing mute flag
            // reads as false.
            list.Add(new LiveKitRoomServiceClient.TrackInfo(
                GetString(t, "sid"),
                GetString(t, "name"),
                GetEnum(t, "type", TrackType),
                GetBool(t, "muted", "muted"),
                (uint)Math.Max(0, GetInt(t, "width")),
                (uint)Math.Max(0, GetInt(t, "height")),
                GetString(t, "mimeType", "mime_type"),
                GetString(t, "stream")));
        }
        return list;
    }

    /// <summary>
    /// Keeps only string-valued entries, with case-sensitive keys; a map with no such entries
    /// returns null rather than an empty dictionary.
    /// </summary>
    private static Dictionary<string, string>? GetStringMap(JsonElement p, string name)
    {
        if (!TryGet(p, name, out var map) || map.ValueKind != JsonValueKind.Object)
            return null;
        Dictionary<string, string> dict = new(StringComparer.Ordinal);
        foreach (var prop in map.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.String)
                dict[prop.Name] = prop.Value.GetString() ?? "";
        }
        return dict.Count > 0 ? dict : null;
    }

    /// <summary>Case-insensitive, and snake_case is accepted as an alias for camelCase.</summary>
    private static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        // The first property in document order that matches wins; for example, the name mimeType
        // matches mimeType, MIMETYPE or mime_type, and a non-object element never matches.
        if (e.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in e.EnumerateObject())
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prop.Name, ToSnake(name), StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Inserts an underscore before each capital that is not the first character and lowercases
    /// everything: numParticipants becomes num_participants and Name becomes name, while a name
    /// that already contains an underscore is returned unchanged.
    /// </summary>
    private static string ToSnake(string camel)
    {
        if (camel.Length == 0 || camel.Contains('_'))
            return camel;
        List<char> chars = new(camel.Length + 4);
        for (var i = 0; i < camel.Length; i++)
        {
            var c = camel[i];
            if (char.IsUpper(c) && i > 0)
                chars.Add('_');
            chars.Add(char.ToLowerInvariant(c));
        }
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Returns the first listed name whose value is a JSON string; a null or numeric value is
    /// passed over.
    /// </summary>
    private static string? GetString(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (TryGet(e, name, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
        return null;
    }

    /// <summary>
    /// Accepts a number that fits in Int32 or a string holding an integer, such as "42"; a
    /// fractional or oversized value moves on to the next name, and 0 is returned when none
    /// matches.
    /// </summary>
    private static int GetInt(JsonElement e, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGet(e, name, out var v))
                continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i))
                return i;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j))
                return j;
        }
        return 0;
    }

    /// <summary>Protojson omits default-valued booleans, so a missing key falls back to
    /// <paramref name="defaultValue"/>.</summary>
    private static bool GetBool(JsonElement e, string camel, string snake, bool defaultValue = false)
    {
        if (!(TryGet(e, camel, out var v) || TryGet(e, snake, out v)))
            return defaultValue;
        // A present value that is not a JSON boolean, such as the string "true" or null, also
        // yields defaultValue.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => defaultValue,
        };
    }

    /// <summary>
    /// Enums accepted as their protojson name or as the proto numeric value; malformed or
    /// unknown values are treated as the proto3 zero value rather than failing the whole payload.
    /// </summary>
    private static int GetEnum(JsonElement e, string name, Dictionary<string, int> names)
    {
        // Examples: "ACTIVE" or "active" give 2 through the case-insensitive table, 2 or "2" give
        // 2, and "UNKNOWN" gives 0; numbers outside the table, such as 7, pass through unchanged.
        if (!TryGet(e, name, out var v))
            return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var numeric))
            return numeric;
        if (v.ValueKind == JsonValueKind.String && v.GetString() is { } text)
        {
            if (names.TryGetValue(text, out var byName))
                return byName;
            if (int.TryParse(text, out var byNumber))
                return byNumber;
        }
        return 0;
    }

    /// <summary>
    /// Protojson names for participant states, mapped to their numeric values.
    /// </summary>
    private static readonly Dictionary<string, int> ParticipantState =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["JOINING"] = 0,
            ["JOINED"] = 1,
            ["ACTIVE"] = 2,
            ["DISCONNECTED"] = 3,
        };

    private static readonly Dictionary<string, int> TrackType =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["AUDIO"] = 0,
            ["VIDEO"] = 1,
            ["DATA"] = 2,
        };
}
