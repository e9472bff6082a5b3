// Stand-in for the livekit-server program (the binary can't be had): the rooms and what happens in them.
using System.Text.Json.Nodes;

namespace LiveKitServer;

/// <summary>
/// Holds the rooms and applies joins, leaves, publications, subscriptions and room-service changes.
/// All room state is changed under <see cref="Sync"/>; messages are only queued under it, so every
/// client sees changes in the order they were made.
/// </summary>
internal sealed class RoomRegistry
{
    public readonly object Sync = new();
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);

    public List<Room> Rooms()
    {
        lock (Sync) return _rooms.Values.ToList();
    }

    public Room? FindRoom(string name)
    {
        lock (Sync) return _rooms.GetValueOrDefault(name);
    }

    /// <summary>Joins a participant: replaces an older one of the same identity, sends "join", announces it and subscribes it.</summary>
    public Participant Join(string roomName, AccessToken token, SignalConnection connection)
    {
        lock (Sync)
        {
            if (!_rooms.TryGetValue(roomName, out var room))
                _rooms[roomName] = room = new Room { Name = roomName };

            if (room.Joined.FirstOrDefault(p => p.Identity == token.Identity) is { } previous)
            {
                previous.Connection.Close("duplicate_identity");
                RemoveLocked(previous);
                if (!_rooms.ContainsKey(roomName))
                    _rooms[roomName] = room;
            }

            var sources = token.Video.TryGetProperty("canPublishSources", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Array
                ? s.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : null;
            var participant = new Participant
            {
                Identity = token.Identity,
                Sid = "PA_" + Guid.NewGuid().ToString("N")[..12],
                Name = token.Name,
                Attributes = token.Attributes,
                CanPublish = token.Grant("canPublish", true),
                CanSubscribe = token.Grant("canSubscribe", true),
                CanPublishData = token.Grant("canPublishData", true),
                Hidden = token.Grant("hidden"),
                CanPublishSources = sources,
                Room = room,
                Connection = connection,
            };
            connection.SendJson(new JsonObject
            {
                ["type"] = "join",
                ["room"] = new JsonObject { ["sid"] = room.Sid, ["name"] = room.Name },
                ["participant"] = participant.ToWire(),
                ["participants"] = new JsonArray(room.Present.Where(p => !p.Hidden).Select(p => (JsonNode)p.ToWire()).ToArray()),
            });
            room.Joined.Add(participant);
            if (!participant.Hidden)
                room.Broadcast(new JsonObject { ["type"] = "participant_joined", ["participant"] = participant.ToWire() }, participant);

            if (connection.AutoSubscribe && participant.CanSubscribe)
                foreach (var other in room.Present.Where(p => !p.Hidden && !ReferenceEquals(p, participant)))
                    foreach (var track in other.Tracks)
                        SubscribeLocked(participant, other, track);
            return participant;
        }
    }

    /// <summary>Removes a participant that left or was disconnected.</summary>
    public void Leave(Participant participant)
    {
        lock (Sync) RemoveLocked(participant);
    }

    /// <summary>Removes a participant on the room service's request; false when it is not in the room.</summary>
    public bool Remove(string roomName, string identity)
    {
        lock (Sync)
        {
            var participant = _rooms.GetValueOrDefault(roomName)?.Joined.FirstOrDefault(p => p.Identity == identity);
            if (participant is null) return false;
            participant.Connection.Close("removed");
            RemoveLocked(participant);
            return true;
        }
    }

    /// <summary>Adds a published track; returns its info, or an error when the grant does not allow it.</summary>
    public (PublishedTrack? Track, string? Error) Publish(Participant participant, JsonObject request)
    {
        lock (Sync)
        {
            var source = request["source"]?.GetValue<string>() ?? "unknown";
            if (!participant.CanPublish)
                return (null, "not allowed to publish");
            if (participant.CanPublishSources is { } allowed && !allowed.Contains(source, StringComparer.OrdinalIgnoreCase))
                return (null, $"not allowed to publish source '{source}'");
            var kind = request["kind"]?.GetValue<string>() == "video" ? "video" : "audio";
            var track = new PublishedTrack
            {
                Sid = "TR_" + Guid.NewGuid().ToString("N")[..12],
                Name = request["name"]?.GetValue<string>() ?? "",
                Kind = kind,
                Source = source,
                Width = request["width"]?.GetValue<int>() ?? 0,
                Height = request["height"]?.GetValue<int>() ?? 0,
                SampleRate = request["sample_rate"]?.GetValue<int>() ?? 0,
                Channels = request["channels"]?.GetValue<int>() ?? 0,
                Simulcast = request["simulcast"]?.GetValue<bool>() ?? false,
            };
            participant.Tracks.Add(track);
            if (!participant.Hidden)
            {
                foreach (var room in participant.AllRooms)
                {
                    room.Broadcast(new JsonObject
                    {
                        ["type"] = "track_published",
                        ["identity"] = participant.Identity,
                        ["track"] = track.ToWire(),
                    }, participant);
                    foreach (var other in room.Joined.Where(p => !ReferenceEquals(p, participant)
                                                                 && p.Connection.AutoSubscribe && p.CanSubscribe))
                        SubscribeLocked(other, participant, track);
                }
            }
            return (track, null);
        }
    }

    /// <summary>Removes one of a participant's tracks and tells the others.</summary>
    public void Unpublish(Participant participant, string trackSid)
    {
        lock (Sync)
        {
            if (participant.FindTrack(trackSid) is { } track)
                UnpublishLocked(participant, track);
        }
    }

    /// <summary>Starts or ends a subscription a client asked for.</summary>
    public void SetSubscribed(Participant subscriber, string trackSid, bool subscribed)
    {
        lock (Sync)
        {
            if (!subscriber.CanSubscribe) return;
            var publisher = subscriber.Room.Present.FirstOrDefault(p => !p.Hidden && !ReferenceEquals(p, subscriber) && p.FindTrack(trackSid) != null);
            if (publisher is null) return;
            if (subscribed)
                SubscribeLocked(subscriber, publisher, publisher.FindTrack(trackSid)!);
            else if (subscriber.Connection.Subscriptions.Remove(trackSid))
                subscriber.Connection.SendJson(new JsonObject
                {
                    ["type"] = "track_unsubscribed",
                    ["identity"] = publisher.Identity,
                    ["track_sid"] = trackSid,
                });
        }
    }

    /// <summary>
    /// Relays a media frame of a track the sender owns to everyone subscribed to it, in the sender's
    /// room and in the rooms it was forwarded to. Learns a video track's size from its frames.
    /// </summary>
    public void RelayMedia(Participant sender, byte kind, string trackSid, byte[] frame, int width, int height)
    {
        lock (Sync)
        {
            var track = sender.FindTrack(trackSid);
            if (track is null || (kind == Frames.KindVideo) != (track.Kind == "video")) return;
            if (kind == Frames.KindVideo && width > 0 && height > 0)
            {
                track.Width = width;
                track.Height = height;
            }
            foreach (var room in sender.AllRooms)
                foreach (var p in room.Joined)
                    if (!ReferenceEquals(p, sender) && p.Connection.Subscriptions.Contains(trackSid))
                        p.Connection.SendMedia(frame);
        }
    }

    /// <summary>Relays a data packet to everyone else in the sender's rooms, if the sender may publish data.</summary>
    public void RelayData(Participant sender, ReadOnlySpan<byte> body)
    {
        var frame = Frames.Data(sender.Identity, body);
        lock (Sync)
        {
            if (!sender.CanPublishData) return;
            foreach (var room in sender.AllRooms)
                foreach (var p in room.Joined)
                    if (!ReferenceEquals(p, sender))
                        p.Connection.SendMedia(frame, control: true);
        }
    }

    /// <summary>
    /// Applies UpdateParticipant: name, attributes and permission. Revoking publish unpublishes the
    /// participant's tracks; revoking subscribe ends its subscriptions. Null when it is not in the room.
    /// </summary>
    public Participant? Update(string roomName, string identity, string? name, IReadOnlyDictionary<string, string>? attributes,
        bool? canPublish, bool? canSubscribe, bool? canPublishData)
    {
        lock (Sync)
        {
            var participant = _rooms.GetValueOrDefault(roomName)?.Joined.FirstOrDefault(p => p.Identity == identity);
            if (participant is null) return null;
            if (!string.IsNullOrEmpty(name)) participant.Name = name;
            if (attributes is not null)
                foreach (var (key, value) in attributes)
                {
                    if (value.Length == 0) participant.Attributes.Remove(key);
                    else participant.Attributes[key] = value;
                }
            if (canPublish is { } publish)
            {
                participant.CanPublish = publish;
                if (!publish)
                    foreach (var track in participant.Tracks.ToList())
                        UnpublishLocked(participant, track);
            }
            if (canSubscribe is { } subscribe)
            {
                participant.CanSubscribe = subscribe;
                if (!subscribe)
                    foreach (var sid in participant.Connection.Subscriptions.ToList())
                    {
                        participant.Connection.Subscriptions.Remove(sid);
                        participant.Connection.SendJson(new JsonObject
                        {
                            ["type"] = "track_unsubscribed",
                            ["identity"] = OwnerOf(participant.Room, sid)?.Identity ?? "",
                            ["track_sid"] = sid,
                        });
                    }
            }
            if (canPublishData is { } data) participant.CanPublishData = data;
            return participant;
        }
    }

    /// <summary>
    /// Applies ForwardParticipant: the participant also appears in the destination room, which is
    /// created when needed, and its media is relayed there. False when it is not in the source room.
    /// </summary>
    public bool Forward(string roomName, string identity, string destinationRoom)
    {
        lock (Sync)
        {
            var participant = _rooms.GetValueOrDefault(roomName)?.Joined.FirstOrDefault(p => p.Identity == identity);
            if (participant is null) return false;
            if (!_rooms.TryGetValue(destinationRoom, out var destination))
                _rooms[destinationRoom] = destination = new Room { Name = destinationRoom };
            if (ReferenceEquals(destination, participant.Room) || destination.Find(identity) is not null)
                return true;
            participant.ForwardedTo.Add(destination);
            destination.Forwarded.Add(participant);
            if (!participant.Hidden)
            {
                destination.Broadcast(new JsonObject { ["type"] = "participant_joined", ["participant"] = participant.ToWire() });
                foreach (var other in destination.Joined.Where(p => p.Connection.AutoSubscribe && p.CanSubscribe))
                    foreach (var track in participant.Tracks)
                        SubscribeLocked(other, participant, track);
            }
            return true;
        }
    }

    /// <summary>Sends "leave" to every client (server shutdown).</summary>
    public void CloseAll(string reason)
    {
        lock (Sync)
            foreach (var room in _rooms.Values)
                foreach (var p in room.Joined)
                    p.Connection.Close(reason);
    }

    private static Participant? OwnerOf(Room room, string trackSid) =>
        room.Present.FirstOrDefault(p => p.FindTrack(trackSid) != null);

    private static void SubscribeLocked(Participant subscriber, Participant publisher, PublishedTrack track)
    {
        if (!subscriber.Connection.Subscriptions.Add(track.Sid)) return;
        subscriber.Connection.SendJson(new JsonObject
        {
            ["type"] = "track_subscribed",
            ["identity"] = publisher.Identity,
            ["track_sid"] = track.Sid,
        });
    }

    private static void UnpublishLocked(Participant participant, PublishedTrack track)
    {
        participant.Tracks.Remove(track);
        foreach (var room in participant.AllRooms)
        {
            foreach (var p in room.Joined)
                p.Connection.Subscriptions.Remove(track.Sid);
            if (!participant.Hidden)
                room.Broadcast(new JsonObject
                {
                    ["type"] = "track_unpublished",
                    ["identity"] = participant.Identity,
                    ["track_sid"] = track.Sid,
                }, participant);
        }
    }

    private void RemoveLocked(Participant participant)
    {
        if (!participant.Room.Joined.Remove(participant)) return;
        foreach (var room in participant.AllRooms)
        {
            room.Forwarded.Remove(participant);
            foreach (var p in room.Joined)
                foreach (var track in participant.Tracks)
                    p.Connection.Subscriptions.Remove(track.Sid);
            if (!participant.Hidden)
                room.Broadcast(new JsonObject { ["type"] = "participant_left", ["identity"] = participant.Identity });
        }
        // A room closes once nobody, joined or forwarded, is left in it.
        foreach (var room in participant.AllRooms.ToList())
            if (!room.Present.Any())
                _rooms.Remove(room.Name);
        participant.ForwardedTo.Clear();
    }
}
