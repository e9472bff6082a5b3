/*
 * Tests the LiveKit Twirp JSON parsers and the intercom room-name helpers. The parsers must accept
 * both camelCase and snake_case field names, and values given as strings or as numbers. They skip
 * entries without an identity or name and keep only string attributes. Empty or malformed bodies
 * give empty lists. The naming tests check that a channel id survives the trip through a room
 * name, and that assistant room names differ for each requester and reject unsafe input.
 */
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.Intercom;

public class IntercomRoomServiceParsingTests
{
    [Fact]
    public void Participants_parse_from_either_protojson_spelling()
    {
        // Ann's attribute "n" is numeric and must be dropped. Her state "ACTIVE" must map to 2,
        // and canSubscribe is missing so it must default to true. The monitor has state "2" as a
        // string and snake_case permissions. The last entry has no identity and must be skipped.
        const string json = """
            {"participants":[
              {"identity":"user:ann","name":"Ann","attributes":{"bps.ingest":"1","n":2},"state":"ACTIVE",
               "permission":{"canPublish":false},
               "tracks":[{"sid":"TR_1","name":"mic","type":"AUDIO","mimeType":"audio/opus"},
                         {"sid":"TR_2","type":1,"muted":true,"width":1280,"height":"720","stream":"camera"}]},
              {"identity":"monitor:1","attributes":{"n":3},"permission":{"can_subscribe":false,"can_publish":true},"state":"2"},
              {"name":"no identity"}
            ]}
            """;

        var list = LiveKitTwirpJson.ParseParticipants(json);

        Assert.Equal(["user:ann", "monitor:1"], list.Select(p => p.Identity));
        var ann = list[0];
        Assert.Equal("Ann", ann.Name);
        Assert.Equal(2, ann.State);
        Assert.Equal(new Dictionary<string, string> { ["bps.ingest"] = "1" }, ann.Attributes);
        // The first argument is canPublish and the second canSubscribe, as the monitor case with
        // snake_case fields confirms.
        Assert.Equal(new LiveKitRoomServiceClient.ParticipantPermission(false, true), ann.Permission);
        Assert.Equal(new LiveKitRoomServiceClient.TrackInfo("TR_1", "mic", 0, false, 0, 0, "audio/opus", null), ann.Tracks![0]);
        // Type 1 means video. The height arrives as the string "720" and still parses to 720.
        // Missing name and mime type stay null.
        Assert.Equal(new LiveKitRoomServiceClient.TrackInfo("TR_2", null, 1, true, 1280, 720, null, "camera"), ann.Tracks[1]);
        Assert.Equal("video", LiveKitRoomServiceClient.TrackKindName(ann.Tracks[1].Type));

        var monitor = list[1];
        // The only attribute is numeric, so none are kept and the map is null rather than empty.
        Assert.Null(monitor.Attributes);
        Assert.Null(monitor.Tracks);
        Assert.Equal(new LiveKitRoomServiceClient.ParticipantPermission(true, false), monitor.Permission);
        Assert.Equal(2, monitor.State);
    }

    [Fact]
    public void Rooms_skip_unnamed_entries_and_empty_bodies_give_nothing()
    {
        // The participant count may be camelCase or snake_case, and a number or a string. The room
        // without a name is skipped.
        var rooms = LiveKitTwirpJson.ParseRooms("""{"rooms":[{"name":"a","numParticipants":2},{"name":"b","num_participants":"3"},{"numParticipants":9}]}""");

        Assert.Equal([new("a", 2), new LiveKitRoomServiceClient.RoomInfo("b", 3)], rooms);
        Assert.Empty(LiveKitTwirpJson.ParseRooms(""));
        // "rooms" given as an object instead of an array gives no rooms rather than throwing.
        Assert.Empty(LiveKitTwirpJson.ParseRooms("""{"rooms":{}}"""));
        Assert.Empty(LiveKitTwirpJson.ParseParticipants("{}"));
        // A permission that is not an object parses to null.
        Assert.Null(LiveKitTwirpJson.ParseParticipants("""{"participants":[{"identity":"x","permission":true}]}""")[0].Permission);
    }

    [Fact]
    public void Channel_rooms_round_trip_and_other_rooms_are_not_channels()
    {
        var room = IntercomRoomNames.Channel("a1b2", "c0ffee");

        // Parsing needs the same tenant prefix the room was built with; a different tenant gives
        // null.
        Assert.Equal("c0ffee", IntercomRoomNames.ChannelIdFromRoom("a1b2", room));
        Assert.Null(IntercomRoomNames.ChannelIdFromRoom("ffff", room));
        // Source rooms for the same tenant are not channel rooms, even with the same id.
        Assert.Null(IntercomRoomNames.ChannelIdFromRoom("a1b2", IntercomRoomNames.Source("a1b2", "cam-1")));
        // A channel prefix with an empty id is not a channel.
        Assert.Null(IntercomRoomNames.ChannelIdFromRoom("a1b2", "a1b2-ch-"));
        Assert.Null(IntercomRoomNames.ChannelIdFromRoom("a1b2", null));
        Assert.NotEqual(room, IntercomRoomNames.Source("a1b2", "c0ffee"));
    }

    [Fact]
    public void Assistant_rooms_are_per_requester_and_reject_unsafe_names()
    {
        // The key is deterministic for an identity and is 16 lowercase hex characters.
        var ann = IntercomRoomNames.RequesterKey("user:ann");

        Assert.Equal(ann, IntercomRoomNames.RequesterKey("user:ann"));
        Assert.NotEqual(ann, IntercomRoomNames.RequesterKey("guest:ann"));
        Assert.Matches("^[0-9a-f]{16}$", ann);
        Assert.NotEqual(IntercomRoomNames.Assistant("t", "voice-1", ann),
            IntercomRoomNames.Assistant("t", "voice-1", IntercomRoomNames.RequesterKey("user:bob")));
        // A voice id containing path characters or only whitespace throws, and so does an empty
        // requester identity.
        Assert.Throws<ArgumentException>(() => IntercomRoomNames.Assistant("t", "../voice", ann));
        Assert.Throws<ArgumentException>(() => IntercomRoomNames.Assistant("t", " ", ann));
        Assert.Throws<ArgumentException>(() => IntercomRoomNames.RequesterKey(""));
    }
}
