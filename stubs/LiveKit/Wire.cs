// Stand-in for the LiveKit client SDK's signalling and media transport (WebRTC is not available here).
//
// WIRE BETWEEN THIS SDK STAND-IN AND THE STAND-IN livekit-server (stubs/LiveKitServer), version "telrelia-1".
// One WebSocket per Room; everything (control, audio, video, data) travels over it. The server is a relay.
//
// 1. Connect
//    The URL handed to Room.ConnectAsync is the server's base URL (ws://host:port, wss://..., http(s):// is taken as ws(s)://).
//    The client opens a WebSocket to  {base}/rtc?access_token={JWT}&auto_subscribe={1|0}&protocol=telrelia-1
//    The JWT is the LiveKit access token (HS256; iss = API key whose secret is in livekit.yaml `keys:`; sub = identity;
//    optional name, attributes; video grant {roomJoin, room, canPublish, canSubscribe, canPublishData, hidden, ...}).
//    The server checks signature, exp/nbf, roomJoin and room before upgrading; on failure it answers HTTP 401 (bad
//    token) or 403 (grant does not allow the join) and no WebSocket is opened. The room is created on first join.
//    A second connection with an identity already in the room replaces the first: the old one gets
//    {"type":"leave","reason":"duplicate_identity"} and is closed.
//
// 2. Control messages: WebSocket TEXT frames, one UTF-8 JSON object each, with a "type" field. snake_case names.
//    Shapes used below:
//      ParticipantInfo = {"sid":"PA_..","identity":"..","name":"..","attributes":{..},"tracks":[TrackInfo..]}
//      TrackInfo       = {"sid":"TR_..","name":"..","kind":"audio"|"video","source":"microphone"|"camera"|"unknown",
//                         "width":0,"height":0,"sample_rate":0,"channels":0,"simulcast":false}
//    Server -> client:
//      {"type":"join","room":{"sid":"RM_..","name":".."},"participant":ParticipantInfo,"participants":[ParticipantInfo..]}
//           first message after the upgrade: the client's own info and every other (non-hidden) participant with
//           their published tracks. Room.ConnectAsync completes when it arrives.
//      {"type":"participant_joined","participant":ParticipantInfo}
//      {"type":"participant_left","identity":".."}
//      {"type":"track_published","identity":"..","track":TrackInfo}        another participant published a track
//      {"type":"track_unpublished","identity":"..","track_sid":".."}       another participant removed a track
//      {"type":"track_subscribed","identity":"..","track_sid":".."}        media of that track now flows to this client
//      {"type":"track_unsubscribed","identity":"..","track_sid":".."}
//      {"type":"publish_ack","request_id":"..","track":TrackInfo}          answer to publish_track; sid assigned by server
//      {"type":"error","request_id":"..","message":".."}                   a request was refused (e.g. no canPublish)
//      {"type":"leave","reason":"removed"|"duplicate_identity"|"server_shutdown"|"room_deleted"}
//           the server closes the socket right after; the client reports Disconnected.
//    Client -> server:
//      {"type":"publish_track","request_id":"..","name":"..","kind":"audio"|"video","source":"..",
//       "width":0,"height":0,"sample_rate":0,"channels":0,"simulcast":false}
//           refused with "error" without canPublish, or when canPublishSources is set and does not hold "source".
//      {"type":"unpublish_track","track_sid":".."}
//      {"type":"subscribe","track_sid":"..","subscribed":true|false}      refused silently without canSubscribe
//      {"type":"leave"}                                                    then the client closes the socket
//    Subscriptions: with auto_subscribe=1 the server subscribes the client to every track of the room (present and
//    future) if it may subscribe; with auto_subscribe=0 only to tracks it asks for with "subscribe". Each time a
//    subscription starts the server sends track_subscribed (also right after "join" for existing tracks).
//    Hidden participants (grant hidden=true) are never announced to others (no participant_joined, not in "join"
//    lists, their tracks not announced), but they still receive everything and their data still reaches others.
//
// 3. Media and data: WebSocket BINARY frames, little-endian:
//      byte   kind            1 = audio, 2 = video, 3 = data
//      byte   idLen, idLen bytes UTF-8 id
//             audio/video: the track sid (client -> server: its own published track; server -> client: the
//             publisher's track sid, unchanged). data: client -> server empty; server -> client the sender's identity.
//    audio (kind 1):  int32 sampleRate, uint16 channels, uint32 samplesPerChannel, then PCM16 interleaved samples
//                     (samplesPerChannel * channels * 2 bytes).
//    video (kind 2):  int32 width, int32 height, int64 timestampUs, then width*height*4 bytes BGRA, rows top-down,
//                     no padding.
//    data  (kind 3):  byte flags (bit 0 = reliable), uint16 topicLen, topicLen bytes UTF-8 topic (0 = no topic),
//                     then the payload (rest of the frame).
// 4. Relay rules (server): an audio/video frame goes unchanged to every other participant subscribed to that track
//    and never back to the sender; frames for a track the sender does not own are dropped. A data frame goes to
//    every other participant in the room with the id rewritten to the sender's identity; dropped when the sender
//    lacks canPublishData. The server does no mixing, resampling or transcoding.
// 5. Room service changes reach clients as the messages above: RemoveParticipant -> "leave" (removed);
//    UpdateParticipant that revokes canPublish -> the participant's tracks are unpublished (track_unpublished to
//    others); ForwardParticipant -> the participant also appears in the destination room (participant_joined /
//    track_published there) and its media is relayed there too.

using System.Buffers.Binary;
using System.Text;

namespace LiveKit.Rtc.Internal;

/// <summary>Constants and binary framing of the stand-in signalling wire described above.</summary>
internal static class Wire
{
    public const string Protocol = "telrelia-1";
    public const byte KindAudio = 1;
    public const byte KindVideo = 2;
    public const byte KindData = 3;

    /// <summary>Builds the signalling WebSocket URI from a base URL and a join token.</summary>
    public static Uri SignalUri(string url, string token, bool autoSubscribe)
    {
        var baseUrl = url.Trim().TrimEnd('/');
        if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) baseUrl = "ws://" + baseUrl[7..];
        else if (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) baseUrl = "wss://" + baseUrl[8..];
        return new Uri($"{baseUrl}/rtc?access_token={Uri.EscapeDataString(token)}&auto_subscribe={(autoSubscribe ? 1 : 0)}&protocol={Protocol}");
    }

    /// <summary>Writes the kind byte and the length-prefixed id; returns the offset after them.</summary>
    private static int WriteHeader(byte[] buffer, byte kind, byte[] id)
    {
        buffer[0] = kind;
        buffer[1] = (byte)id.Length;
        id.CopyTo(buffer, 2);
        return 2 + id.Length;
    }

    private static byte[] IdBytes(string id)
    {
        var bytes = Encoding.UTF8.GetBytes(id);
        if (bytes.Length > 255) throw new ArgumentException("Wire id is longer than 255 bytes", nameof(id));
        return bytes;
    }

    /// <summary>Encodes an audio frame of a published track.</summary>
    public static byte[] EncodeAudio(string trackSid, int sampleRate, int channels, int samplesPerChannel, ReadOnlySpan<byte> pcm)
    {
        var id = IdBytes(trackSid);
        var buffer = new byte[2 + id.Length + 10 + pcm.Length];
        var o = WriteHeader(buffer, KindAudio, id);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(o), sampleRate);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(o + 4), (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(o + 6), (uint)samplesPerChannel);
        pcm.CopyTo(buffer.AsSpan(o + 10));
        return buffer;
    }

    /// <summary>Encodes a BGRA video frame of a published track.</summary>
    public static byte[] EncodeVideo(string trackSid, int width, int height, long timestampUs, ReadOnlySpan<byte> bgra)
    {
        var id = IdBytes(trackSid);
        var buffer = new byte[2 + id.Length + 16 + bgra.Length];
        var o = WriteHeader(buffer, KindVideo, id);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(o), width);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(o + 4), height);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(o + 8), timestampUs);
        bgra.CopyTo(buffer.AsSpan(o + 16));
        return buffer;
    }

    /// <summary>Encodes a data packet; the id is empty from a client and the sender's identity from the server.</summary>
    public static byte[] EncodeData(string id, bool reliable, string? topic, ReadOnlySpan<byte> payload)
    {
        var idBytes = IdBytes(id);
        var topicBytes = Encoding.UTF8.GetBytes(topic ?? "");
        var buffer = new byte[2 + idBytes.Length + 3 + topicBytes.Length + payload.Length];
        var o = WriteHeader(buffer, KindData, idBytes);
        buffer[o] = (byte)(reliable ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(o + 1), (ushort)topicBytes.Length);
        topicBytes.CopyTo(buffer, o + 3);
        payload.CopyTo(buffer.AsSpan(o + 3 + topicBytes.Length));
        return buffer;
    }

    /// <summary>Reads the kind, the id and the offset of the body of a binary frame; false when it is too short.</summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> frame, out byte kind, out string id, out int bodyOffset)
    {
        kind = 0; id = ""; bodyOffset = 0;
        if (frame.Length < 2 || frame.Length < 2 + frame[1]) return false;
        kind = frame[0];
        id = Encoding.UTF8.GetString(frame.Slice(2, frame[1]));
        bodyOffset = 2 + frame[1];
        return true;
    }
}
