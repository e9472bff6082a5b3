// Stand-in for the livekit-server program (the binary can't be had): one client's signalling WebSocket.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace LiveKitServer;

/// <summary>
/// One client WebSocket: a single writer drains a queue of outgoing frames, the reader hands control
/// messages and media to the <see cref="RoomRegistry"/>.
/// </summary>
internal sealed class SignalConnection
{
    /// <summary>Media frames are dropped for a client whose queue is this deep, so a stalled reader cannot grow memory.</summary>
    private const int MaxQueuedMedia = 512;

    private readonly WebSocket _socket;
    private readonly RoomRegistry _rooms;
    private readonly Channel<(byte[] Data, bool Text)> _outgoing = Channel.CreateUnbounded<(byte[], bool)>();
    private readonly CancellationTokenSource _closed = new();
    private string? _closeReason;

    public SignalConnection(WebSocket socket, RoomRegistry rooms, bool autoSubscribe)
    {
        _socket = socket;
        _rooms = rooms;
        AutoSubscribe = autoSubscribe;
    }

    public bool AutoSubscribe { get; }

    /// <summary>Sids of the tracks whose media flows to this client; guarded by <see cref="RoomRegistry.Sync"/>.</summary>
    public HashSet<string> Subscriptions { get; } = new(StringComparer.Ordinal);

    public void SendJson(JsonObject message) =>
        _outgoing.Writer.TryWrite((Encoding.UTF8.GetBytes(message.ToJsonString()), true));

    /// <summary>Queues a binary frame; media (not <paramref name="control"/>) is dropped while the queue is deep.</summary>
    public void SendMedia(byte[] frame, bool control = false)
    {
        if (!control && _outgoing.Reader.Count >= MaxQueuedMedia) return;
        _outgoing.Writer.TryWrite((frame, false));
    }

    /// <summary>Sends "leave" with the reason, then closes the socket once the queue is drained.</summary>
    public void Close(string reason)
    {
        if (_closeReason != null) return;
        _closeReason = reason;
        SendJson(new JsonObject { ["type"] = "leave", ["reason"] = reason });
        _outgoing.Writer.TryComplete();
    }

    /// <summary>Joins the room named by the token and runs the socket until either side closes it.</summary>
    public async Task RunAsync(AccessToken token, CancellationToken ct)
    {
        var participant = _rooms.Join(token.Room!, token, this);
        var writer = WriteLoopAsync();
        try
        {
            await ReadLoopAsync(participant, ct);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"connection of '{participant.Identity}' failed: {ex.Message}");
        }
        finally
        {
            _rooms.Leave(participant);
            _outgoing.Writer.TryComplete();
            _closed.Cancel();
            await writer;
        }
    }

    private async Task ReadLoopAsync(Participant participant, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Text)
            {
                if (JsonNode.Parse(message.ToArray()) is JsonObject control && !Handle(participant, control))
                    return;
            }
            else
            {
                HandleBinary(participant, message.ToArray());
            }
        }
    }

    /// <summary>Handles one control message; false when the client leaves.</summary>
    private bool Handle(Participant participant, JsonObject control)
    {
        switch (control["type"]?.GetValue<string>())
        {
            case "publish_track":
                var (track, error) = _rooms.Publish(participant, control);
                SendJson(track is null
                    ? new JsonObject { ["type"] = "error", ["request_id"] = control["request_id"]?.GetValue<string>(), ["message"] = error }
                    : new JsonObject { ["type"] = "publish_ack", ["request_id"] = control["request_id"]?.GetValue<string>(), ["track"] = track.ToWire() });
                break;
            case "unpublish_track":
                _rooms.Unpublish(participant, control["track_sid"]?.GetValue<string>() ?? "");
                break;
            case "subscribe":
                _rooms.SetSubscribed(participant, control["track_sid"]?.GetValue<string>() ?? "",
                    control["subscribed"]?.GetValue<bool>() ?? true);
                break;
            case "leave":
                return false;
        }
        return true;
    }

    private void HandleBinary(Participant participant, byte[] frame)
    {
        if (!Frames.TryReadHeader(frame, out var kind, out var id, out var bodyOffset)) return;
        switch (kind)
        {
            case Frames.KindAudio:
                _rooms.RelayMedia(participant, kind, id, frame, 0, 0);
                break;
            case Frames.KindVideo:
                var (width, height) = Frames.VideoSize(frame.AsSpan(bodyOffset));
                _rooms.RelayMedia(participant, kind, id, frame, width, height);
                break;
            case Frames.KindData:
                _rooms.RelayData(participant, frame.AsSpan(bodyOffset));
                break;
        }
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var (data, text) in _outgoing.Reader.ReadAllAsync(_closed.Token))
                await _socket.SendAsync(data, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, _closed.Token);
            if (_closeReason != null && _socket.State == WebSocketState.Open)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, _closeReason, CancellationToken.None);
                // A client that never answers the close is cut off, so its reader ends and it leaves the room.
                await Task.Delay(TimeSpan.FromSeconds(2), _closed.Token);
                _socket.Abort();
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
    }
}
