// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using System.Text.Json.Nodes;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>This client in a connected room.</summary>
public sealed class LocalParticipant
{
    private readonly Room _room;

    internal LocalParticipant(Room room, string sid, string identity, string name)
    {
        _room = room;
        Sid = sid;
        Identity = identity;
        Name = name;
    }

    /// <summary>Server-assigned participant id.</summary>
    public string Sid { get; }

    /// <summary>The identity of the join token.</summary>
    public string Identity { get; }

    /// <summary>Display name of the join token.</summary>
    public string Name { get; }

    /// <summary>
    /// Publishes a local track: the server assigns its <see cref="Track.Sid"/>, and from then on what its source
    /// captures is sent. Fails when the token may not publish.
    /// </summary>
    public async Task PublishTrackAsync(Track track, TrackPublishOptions? options = null, CancellationToken ct = default)
    {
        var request = new JsonObject
        {
            ["type"] = "publish_track",
            ["name"] = track.Name,
            ["simulcast"] = options?.Simulcast ?? false,
        };
        switch (track)
        {
            case LocalAudioTrack audio:
                request["kind"] = "audio";
                request["source"] = "microphone";
                request["sample_rate"] = audio.Source.SampleRate;
                request["channels"] = audio.Source.NumChannels;
                break;
            case LocalVideoTrack video:
                request["kind"] = "video";
                request["source"] = "camera";
                request["width"] = video.Source.Width;
                request["height"] = video.Source.Height;
                break;
            default:
                throw new ArgumentException("Only local tracks can be published", nameof(track));
        }
        if (track.PublishedIn is not null)
            throw new InvalidOperationException($"Track '{track.Name}' is already published");

        var answer = await _room.RequestAsync(request, ct);
        track.Sid = answer["track"]?["sid"]?.GetValue<string>()
                    ?? throw new InvalidOperationException("Server did not assign a track id");
        track.PublishedIn = _room;
        _room.AddLocalTrack(track);
    }

    /// <summary>Stops publishing the local track with id <paramref name="sid"/>.</summary>
    public async Task UnpublishTrackAsync(string sid, CancellationToken ct = default)
    {
        var track = _room.RemoveLocalTrack(sid)
                    ?? throw new InvalidOperationException($"No published track '{sid}'");
        track.PublishedIn = null;
        await _room.SendControlAsync(new JsonObject { ["type"] = "unpublish_track", ["track_sid"] = sid }, ct);
    }

    /// <summary>Sends a data packet to the other participants of the room.</summary>
    public Task PublishDataAsync(byte[] data, DataPublishOptions? options = null, CancellationToken ct = default)
        => _room.SendBinaryAsync(Wire.EncodeData("", options?.Reliable ?? true, options?.Topic, data), ct);
}
