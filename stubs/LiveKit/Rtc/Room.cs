// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>A connection to one room of the server: participants, their tracks and data, and this client's publications.</summary>
public sealed class Room
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<string, RemoteParticipant> _participants = new();
    private readonly ConcurrentDictionary<string, RemoteTrackPublication> _publications = new();
    private readonly ConcurrentDictionary<string, Track> _localTracks = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _life;
    private Channel<byte[]>? _video;
    private TaskCompletionSource? _joined;
    private Task? _receiveLoop;
    private Task? _videoLoop;
    private int _requestId;
    private int _closed;
    private volatile ConnectionState _state = ConnectionState.ConnDisconnected;
    private DisconnectReason _reason = DisconnectReason.UnknownReason;

    /// <summary>The connection ended, with why.</summary>
    public event EventHandler<DisconnectReason>? Disconnected;

    /// <summary>The connection state changed.</summary>
    public event EventHandler<ConnectionState>? ConnectionStateChanged;

    /// <summary>Media of a remote track started to reach this client.</summary>
    public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;

    /// <summary>Another participant published a track.</summary>
    public event EventHandler<TrackPublishedEventArgs>? TrackPublished;

    /// <summary>A data packet arrived.</summary>
    public event EventHandler<DataReceivedEventArgs>? DataReceived;

    /// <summary>Whether the room is connected.</summary>
    public bool IsConnected => _state == ConnectionState.ConnConnected;

    /// <summary>This client in the room; null until connected.</summary>
    public LocalParticipant? LocalParticipant { get; private set; }

    /// <summary>The other (not hidden) participants by identity.</summary>
    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => _participants;

    /// <summary>Name of the connected room.</summary>
    public string? Name { get; private set; }

    /// <summary>Opens the signalling WebSocket with <paramref name="token"/> and returns once the server has sent the room's state.</summary>
    public async Task ConnectAsync(string url, string token, RoomOptions? options = null, CancellationToken ct = default)
    {
        if (_socket is not null)
            throw new InvalidOperationException("Room is already connected");
        options ??= new RoomOptions();
        var socket = new ClientWebSocket();
        _socket = socket;
        _closed = 0;
        _reason = DisconnectReason.UnknownReason;
        _life = new CancellationTokenSource();
        _joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // This stub opens only one WebSocket, which carries both the JSON signalling and all
            // media, unlike LiveKit, which uses the WebSocket for signalling and sends media over
            // separate WebRTC peer connections.
            await socket.ConnectAsync(Wire.SignalUri(url, token, options.AutoSubscribe), ct);
            _video = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(socket, _life.Token));
            _videoLoop = Task.Run(() => VideoLoopAsync(_video.Reader, _life.Token));
            await _joined.Task.WaitAsync(RequestTimeout, ct);
        }
        catch
        {
            _life.Cancel();
            socket.Abort();
            socket.Dispose();
            _socket = null;
            throw;
        }
    }

    /// <summary>Leaves the room and closes the connection.</summary>
    public async Task DisconnectAsync()
    {
        var socket = _socket;
        if (socket is null) return;
        _reason = DisconnectReason.ClientInitiated;
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                await SendControlAsync(new JsonObject { ["type"] = "leave" }, CancellationToken.None);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "leave", timeout.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or InvalidOperationException)
        {
        }
        if (_receiveLoop is { } loop)
        {
            try { await loop.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (TimeoutException) { }
        }
        Close(DisconnectReason.ClientInitiated);
    }

    internal async Task<JsonObject> RequestAsync(JsonObject request, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _requestId).ToString();
        request["request_id"] = id;
        var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            await SendControlAsync(request, ct);
            return await answer.Task.WaitAsync(RequestTimeout, ct);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    internal Task SendControlAsync(JsonObject message, CancellationToken ct)
        => SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, ct);

    internal Task SendBinaryAsync(byte[] frame, CancellationToken ct)
        => SendAsync(frame, WebSocketMessageType.Binary, ct);

    /// <summary>
    /// In this stub, audio frames go out as binary messages on the signalling socket, unlike
    /// LiveKit, which sends encoded audio over WebRTC.
    /// </summary>
    internal Task SendAudioAsync(byte[] frame, CancellationToken ct)
        => SendAsync(frame, WebSocketMessageType.Binary, ct);

    /// <summary>
    /// In this stub, video frames wait in a two-slot channel that drops the oldest frame when full,
    /// and the video loop sends them over the signalling socket, unlike LiveKit, which encodes
    /// video and sends it over WebRTC.
    /// </summary>
    internal void QueueVideo(byte[] frame) => _video?.Writer.TryWrite(frame);

    internal void AddLocalTrack(Track track) => _localTracks[track.Sid!] = track;

    internal Track? RemoveLocalTrack(string sid) => _localTracks.TryRemove(sid, out var track) ? track : null;

    internal void RequestSubscription(string trackSid, bool subscribed)
    {
        if (!subscribed && _publications.TryGetValue(trackSid, out var publication) && publication.Track is { } track)
        {
            publication.Track = null;
            EndTrack(track);
        }
        _ = SendControlAsync(new JsonObject { ["type"] = "subscribe", ["track_sid"] = trackSid, ["subscribed"] = subscribed },
            CancellationToken.None).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task SendAsync(byte[] payload, WebSocketMessageType type, CancellationToken ct)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
            throw new InvalidOperationException("Room is not connected");
        await _sendLock.WaitAsync(ct);
        try
        {
            await socket.SendAsync(payload, type, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task VideoLoopAsync(ChannelReader<byte[]> frames, CancellationToken ct)
    {
        try
        {
            await foreach (var frame in frames.ReadAllAsync(ct))
                await SendAsync(frame, WebSocketMessageType.Binary, ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or InvalidOperationException)
        {
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    if (JsonNode.Parse(message.GetBuffer().AsSpan(0, (int)message.Length)) is JsonObject control)
                        HandleControl(control);
                }
                else
                {
                    HandleBinary(message.ToArray());
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or System.Text.Json.JsonException)
        {
        }
        finally
        {
            Close(_reason);
        }
    }

    private void HandleControl(JsonObject message)
    {
        switch (Str(message, "type"))
        {
            case "join":
                Name = Str(message["room"], "name");
                var self = message["participant"];
                LocalParticipant = new LocalParticipant(this, Str(self, "sid"), Str(self, "identity"), Str(self, "name"));
                if (message["participants"] is JsonArray others)
                    foreach (var info in others)
                        AddParticipant(info, announce: false);
                SetState(ConnectionState.ConnConnected);
                _joined?.TrySetResult();
                break;
            case "participant_joined":
                AddParticipant(message["participant"], announce: true);
                break;
            case "participant_left":
                if (_participants.TryRemove(Str(message, "identity"), out var left))
                    foreach (var sid in left.TrackPublications.Keys.ToArray())
                        DropPublication(left, sid);
                break;
            case "track_published":
                AddPublication(Participant(Str(message, "identity")), message["track"], announce: true);
                break;
            case "track_unpublished":
                DropPublication(Participant(Str(message, "identity")), Str(message, "track_sid"));
                break;
            case "track_subscribed":
                OnSubscribed(Str(message, "track_sid"));
                break;
            case "track_unsubscribed":
                if (_publications.TryGetValue(Str(message, "track_sid"), out var unsubscribed) && unsubscribed.Track is { } ended)
                {
                    unsubscribed.Track = null;
                    EndTrack(ended);
                }
                break;
            case "publish_ack":
                if (_pending.TryGetValue(Str(message, "request_id"), out var acked))
                    acked.TrySetResult(message);
                break;
            case "error":
                if (_pending.TryGetValue(Str(message, "request_id"), out var refused))
                    refused.TrySetException(new InvalidOperationException(Str(message, "message")));
                break;
            case "leave":
                _reason = Str(message, "reason") switch
                {
                    "removed" => DisconnectReason.ParticipantRemoved,
                    "duplicate_identity" => DisconnectReason.DuplicateIdentity,
                    "server_shutdown" => DisconnectReason.ServerShutdown,
                    "room_deleted" => DisconnectReason.RoomDeleted,
                    _ => DisconnectReason.UnknownReason,
                };
                break;
        }
    }

    private void HandleBinary(byte[] frame)
    {
        if (!Wire.TryReadHeader(frame, out var kind, out var id, out var o)) return;
        var body = frame.AsSpan(o);
        switch (kind)
        {
            // In this stub, received audio and video are read straight out of binary WebSocket
            // messages, unlike LiveKit, which receives media through WebRTC tracks.
            case Wire.KindAudio when body.Length >= 10:
                if (_publications.TryGetValue(id, out var audioPublication) && audioPublication.Track is RemoteAudioTrack audio)
                {
                    audio.Deliver(new AudioFrame(body[10..].ToArray(),
                        BinaryPrimitives.ReadInt32LittleEndian(body),
                        BinaryPrimitives.ReadUInt16LittleEndian(body[4..]),
                        (int)BinaryPrimitives.ReadUInt32LittleEndian(body[6..])));
                }
                break;
            case Wire.KindVideo when body.Length >= 16:
                if (_publications.TryGetValue(id, out var videoPublication) && videoPublication.Track is RemoteVideoTrack video)
                {
                    video.Deliver(new VideoFrame(
                        BinaryPrimitives.ReadInt32LittleEndian(body),
                        BinaryPrimitives.ReadInt32LittleEndian(body[4..]),
                        VideoBufferType.Bgra, body[16..].ToArray()),
                        BinaryPrimitives.ReadInt64LittleEndian(body[8..]));
                }
                break;
            case Wire.KindData when body.Length >= 3:
                var topicLength = BinaryPrimitives.ReadUInt16LittleEndian(body[1..]);
                if (body.Length < 3 + topicLength) return;
                var topic = topicLength == 0 ? null : Encoding.UTF8.GetString(body.Slice(3, topicLength));
                // A hidden sender is not listed in the room, but its identity still names the packet.
                RemoteParticipant? sender = id.Length == 0 ? null : Participant(id, list: false);
                DataReceived?.Invoke(this, new DataReceivedEventArgs(body[(3 + topicLength)..].ToArray(), topic, sender));
                break;
        }
    }

    private RemoteParticipant Participant(string identity, bool list = true)
    {
        if (_participants.TryGetValue(identity, out var known)) return known;
        var participant = new RemoteParticipant("", identity, identity);
        return list ? _participants.GetOrAdd(identity, participant) : participant;
    }

    private void AddParticipant(JsonNode? info, bool announce)
    {
        var identity = Str(info, "identity");
        if (identity.Length == 0) return;
        var participant = _participants.GetOrAdd(identity, _ => new RemoteParticipant(Str(info, "sid"), identity, Str(info, "name")));
        if (info?["tracks"] is JsonArray tracks)
            foreach (var track in tracks)
                AddPublication(participant, track, announce);
    }

    private void AddPublication(RemoteParticipant participant, JsonNode? track, bool announce)
    {
        var sid = Str(track, "sid");
        if (sid.Length == 0) return;
        var kind = Str(track, "kind") switch
        {
            "audio" => TrackKind.KindAudio,
            "video" => TrackKind.KindVideo,
            _ => TrackKind.KindUnknown,
        };
        var publication = new RemoteTrackPublication(this, participant, sid, Str(track, "name"), kind);
        if (!participant.AddPublication(publication)) return;
        _publications[sid] = publication;
        if (announce)
            TrackPublished?.Invoke(this, new TrackPublishedEventArgs(publication, participant));
    }

    private void DropPublication(RemoteParticipant participant, string sid)
    {
        var publication = participant.RemovePublication(sid);
        _publications.TryRemove(sid, out _);
        if (publication?.Track is { } track)
        {
            publication.Track = null;
            EndTrack(track);
        }
    }

    private void OnSubscribed(string sid)
    {
        if (!_publications.TryGetValue(sid, out var publication) || publication.Track is not null) return;
        Track track = publication.Kind == TrackKind.KindVideo
            ? new RemoteVideoTrack(sid, publication.Name)
            : new RemoteAudioTrack(sid, publication.Name);
        publication.Track = track;
        TrackSubscribed?.Invoke(this, new TrackSubscribedEventArgs(track, publication, publication.Participant));
    }

    private static void EndTrack(Track track)
    {
        if (track is RemoteAudioTrack audio) audio.End();
        else if (track is RemoteVideoTrack video) video.End();
    }

    private void SetState(ConnectionState state)
    {
        if (_state == state) return;
        _state = state;
        ConnectionStateChanged?.Invoke(this, state);
    }

    /// <summary>Tears the connection down once: ends every remote track, unpublishes local tracks and reports the drop.</summary>
    private void Close(DisconnectReason reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        var wasConnected = _state == ConnectionState.ConnConnected;
        _life?.Cancel();
        _video?.Writer.TryComplete();
        _joined?.TrySetException(new InvalidOperationException("Server closed the connection before the join completed"));
        foreach (var pending in _pending.Values)
            pending.TrySetException(new InvalidOperationException("Room disconnected"));
        foreach (var publication in _publications.Values)
            if (publication.Track is { } track)
            {
                publication.Track = null;
                EndTrack(track);
            }
        _publications.Clear();
        _participants.Clear();
        foreach (var track in _localTracks.Values)
            track.PublishedIn = null;
        _localTracks.Clear();
        var socket = _socket;
        _socket = null;
        try { socket?.Abort(); socket?.Dispose(); } catch (ObjectDisposedException) { }
        if (!wasConnected) return;
        SetState(ConnectionState.ConnDisconnected);
        Disconnected?.Invoke(this, reason);
    }

    private static string Str(JsonNode? node, string name)
        => node is JsonObject obj && obj[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
}
