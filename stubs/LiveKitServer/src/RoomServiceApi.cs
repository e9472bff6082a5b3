// Stand-in for the livekit-server program (the binary can't be had): the Twirp JSON RoomService.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace LiveKitServer;

/// <summary>
/// Serves <c>POST /twirp/livekit.RoomService/{method}</c> with JSON bodies (either protojson field
/// spelling accepted, proto names answered). Every call needs a Bearer access token whose grant has
/// roomAdmin (roomList for ListRooms); a token that names a room only reaches that room, and a
/// forward needs its destinationRoom.
/// </summary>
internal sealed class RoomServiceApi
{
    private readonly RoomRegistry _rooms;
    private readonly ServerConfig _config;

    public RoomServiceApi(RoomRegistry rooms, ServerConfig config)
    {
        _rooms = rooms;
        _config = config;
    }

    public async Task HandleAsync(HttpContext ctx, string method)
    {
        JsonObject request;
        try
        {
            // Only JSON bodies are parsed, and the Content-Type is not checked; a Twirp server
            // such as livekit-server's also accepts application/protobuf bodies, which would fail
            // here as malformed.
            request = await JsonNode.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            await ErrorAsync(ctx, 400, "malformed", "request body is not JSON");
            return;
        }

        var header = ctx.Request.Headers.Authorization.ToString();
        var token = AccessToken.Verify(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null, _config.Keys, out var error);
        if (token is null)
        {
            await ErrorAsync(ctx, 401, "unauthenticated", error);
            return;
        }

        var room = Field(request, "room") ?? "";
        var identity = Field(request, "identity") ?? "";
        if (method == "ListRooms")
        {
            if (!token.Grant("roomList"))
            {
                await ErrorAsync(ctx, 403, "permission_denied", "roomList grant required");
                return;
            }
            var names = (request["names"] as JsonArray)?.Select(n => n?.GetValue<string>()).ToHashSet();
            var rooms = _rooms.Rooms().Where(r => names is not { Count: > 0 } || names.Contains(r.Name));
            JsonArray list;
            lock (_rooms.Sync) list = new JsonArray(rooms.Select(r => (JsonNode)r.ToTwirp()).ToArray());
            await OkAsync(ctx, new JsonObject { ["rooms"] = list });
            return;
        }

        if (!token.Grant("roomAdmin") || (token.Room is { Length: > 0 } scoped && scoped != room))
        {
            await ErrorAsync(ctx, 403, "permission_denied", $"roomAdmin grant for room '{room}' required");
            return;
        }

        // Only these four RoomService methods are served. Others that livekit-server offers, such
        // as CreateRoom, DeleteRoom, MutePublishedTrack or SendData, get bad_route here.
        switch (method)
        {
            case "ListParticipants":
            {
                JsonArray list;
                lock (_rooms.Sync)
                    list = new JsonArray((_rooms.FindRoom(room)?.Present ?? []).Select(p => (JsonNode)p.ToTwirp()).ToArray());
                await OkAsync(ctx, new JsonObject { ["participants"] = list });
                return;
            }
            case "RemoveParticipant":
                if (_rooms.Remove(room, identity))
                    await OkAsync(ctx, new JsonObject());
                else
                    await ErrorAsync(ctx, 404, "not_found", "participant not found");
                return;
            case "UpdateParticipant":
            {
                var permission = Child(request, "permission");
                var attributes = Child(request, "attributes")?.ToDictionary(a => a.Key, a => a.Value?.GetValue<string>() ?? "");
                var updated = _rooms.Update(room, identity, Field(request, "name"), attributes,
                    Flag(permission, "canPublish"), Flag(permission, "canSubscribe"), Flag(permission, "canPublishData"));
                if (updated is null)
                {
                    await ErrorAsync(ctx, 404, "not_found", "participant not found");
                    return;
                }
                JsonObject info;
                lock (_rooms.Sync) info = updated.ToTwirp();
                await OkAsync(ctx, info);
                return;
            }
            case "ForwardParticipant":
            {
                var destination = Field(request, "destinationRoom") ?? "";
                if (destination.Length == 0)
                {
                    await ErrorAsync(ctx, 400, "invalid_argument", "destination_room is required");
                    return;
                }
                if (token.Room is { Length: > 0 } && token.GrantString("destinationRoom") != destination)
                {
                    await ErrorAsync(ctx, 403, "permission_denied", $"destinationRoom grant for '{destination}' required");
                    return;
                }
                if (_rooms.Forward(room, identity, destination))
                    await OkAsync(ctx, new JsonObject());
                else
                    await ErrorAsync(ctx, 404, "not_found", "participant not found");
                return;
            }
            default:
                await ErrorAsync(ctx, 404, "bad_route", $"no handler for {method}");
                return;
        }
    }

    /// <summary>A field under its lowerCamelCase or its proto snake_case name.</summary>
    private static string? Field(JsonObject o, string camel) =>
        (o[camel] ?? o[Snake(camel)]) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static JsonObject? Child(JsonObject o, string camel) => (o[camel] ?? o[Snake(camel)]) as JsonObject;

    private static bool? Flag(JsonObject? o, string camel)
    {
        if (o is null) return null;
        // Protojson leaves false out, so inside a given permission a missing flag is false.
        return (o[camel] ?? o[Snake(camel)]) is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    }

    private static string Snake(string camel) =>
        string.Concat(camel.Select((c, i) => char.IsUpper(c) && i > 0 ? "_" + char.ToLowerInvariant(c) : c.ToString()));

    private static Task OkAsync(HttpContext ctx, JsonObject body)
    {
        ctx.Response.ContentType = "application/json";
        return ctx.Response.WriteAsync(body.ToJsonString());
    }

    private static Task ErrorAsync(HttpContext ctx, int status, string code, string message)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        return ctx.Response.WriteAsync(new JsonObject { ["code"] = code, ["msg"] = message }.ToJsonString());
    }
}
