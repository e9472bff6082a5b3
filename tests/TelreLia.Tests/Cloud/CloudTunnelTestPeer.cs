/*
 * Plays the on-prem side of the tunnel over a ClientWebSocket that carries a bearer server key.
 * Each frame is sent as one JSON text message and read back by joining message fragments. A close
 * or a socket error is reported as null. HelloAsync and CallAsync take the very next frame as the
 * answer, so they fail if any other frame arrives first.
 */
using System.Net.WebSockets;
using System.Text.Json;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Tests.Cloud;

/// <summary>
/// An on-prem side of the tunnel: a client WebSocket that sends and reads tunnel frames.
/// </summary>
internal sealed class CloudTunnelTestPeer : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();

    public static async Task<CloudTunnelTestPeer> ConnectAsync(Uri uri, string serverKey, CancellationToken ct)
    {
        var peer = new CloudTunnelTestPeer();
        // The hub hashes this bearer value to find the stored key.
        peer._socket.Options.SetRequestHeader("Authorization", "Bearer " + serverKey);
        await peer._socket.ConnectAsync(uri, ct);
        return peer;
    }

    /// <summary>
    /// Each frame goes out as a single complete text message.
    /// </summary>
    public Task SendAsync(TunnelFrame frame, CancellationToken ct) =>
        _socket.SendAsync(TunnelJson.SerializeFrame(frame), WebSocketMessageType.Text, true, ct);

    /// <summary>The next frame, or null once the cloud closes or drops the socket.</summary>
    public async Task<TunnelFrame?> ReceiveAsync(CancellationToken ct)
    {
        // Messages longer than 64 KiB arrive over several reads and are joined in the stream
        // before being parsed.
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            try
            {
                result = await _socket.ReceiveAsync(buffer, ct);
            }
            catch (WebSocketException)
            {
                // A dropped connection throws here. Returning null makes it look the same to
                // callers as the clean close handled just below.
                return null;
            }

            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        return TunnelJson.DeserializeFrame(ms.ToArray());
    }

    public async Task<TunnelHelloAck> HelloAsync(string hostname, CancellationToken ct)
    {
        await SendAsync(new TunnelFrame
        {
            Channel = TunnelChannelType.Control,
            Kind = TunnelMessageKind.Hello,
            Payload = TunnelJson.ToElement(new TunnelHello { Hostname = hostname, TelreLiaVersion = "1.0" }),
        }, ct);
        var ack = await ReceiveAsync(ct);
        // Any frame other than HelloAck fails the test here.
        Assert.Equal(TunnelMessageKind.HelloAck, ack!.Kind);
        return TunnelJson.DeserializePayload<TunnelHelloAck>(ack.Payload)!;
    }

    /// <summary>Sends an RPC request to the cloud as { method, payload } and returns the reply's payload.</summary>
    public async Task<JsonElement> CallAsync(string method, object? args, CancellationToken ct)
    {
        // A fresh id per call lets the reply be matched to this request, and the reply must carry
        // the same id.
        var id = Guid.NewGuid().ToString("N");
        await SendAsync(new TunnelFrame
        {
            Channel = TunnelChannelType.Rpc,
            Kind = TunnelMessageKind.RpcRequest,
            Id = id,
            Payload = TunnelJson.ToElement(new { method, payload = args }),
        }, ct);
        // No other frame may arrive between request and reply, because the next frame read is
        // taken as the answer.
        var reply = await ReceiveAsync(ct);
        Assert.Equal(TunnelMessageKind.RpcResponse, reply!.Kind);
        Assert.Equal(id, reply.Id);
        return reply.Payload!.Value;
    }

    public async ValueTask DisposeAsync()
    {
        // The close handshake is tried only on an open socket and is limited to two seconds.
        // Errors are ignored because the cloud may already be closing the socket.
        if (_socket.State == WebSocketState.Open)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token); }
            catch (Exception) { }
        }

        _socket.Dispose();
    }
}
