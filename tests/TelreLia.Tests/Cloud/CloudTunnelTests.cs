/*
 * Drives the cloud tunnel from a hand-built peer over a real loopback WebSocket, so each protocol
 * step shows up as frames. The first test walks through Hello, heartbeat, presence and both RPC
 * shapes the router sends. The second shows how an HTTP proxy reply without a status is reported.
 * The third has a second connection with the same key replace the first, and checks that presence
 * clears once it leaves. A twenty-second token bounds every wait in each test.
 */
using System.Text;
using System.Text.Json;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Tests.Cloud;

public sealed class CloudTunnelTests
{
    [Fact]
    public async Task Peer_OnLoopbackWebSocket_HelloHeartbeatRpcAndHttpProxy()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var hub = await CloudTunnelHub.StartAsync();
        var (key, plaintext) = await CloudTestServices.AddServerKeyAsync(hub.Services);
        await using var peer = await CloudTunnelTestPeer.ConnectAsync(hub.TunnelUri, plaintext, cts.Token);

        // The HelloAck carries a session id and the cloud session public key in PEM form.
        var ack = await peer.HelloAsync("show-pc", cts.Token);
        Assert.False(string.IsNullOrEmpty(ack.SessionId));
        Assert.Contains("BEGIN PUBLIC KEY", ack.CloudSessionPublicKeyPem);

        // A heartbeat is answered with a HeartbeatAck that echoes the same id.
        await peer.SendAsync(new TunnelFrame { Channel = TunnelChannelType.Control, Kind = TunnelMessageKind.Heartbeat, Id = "hb-1" }, cts.Token);
        var beat = await peer.ReceiveAsync(cts.Token);
        Assert.Equal(TunnelMessageKind.HeartbeatAck, beat!.Kind);
        Assert.Equal("hb-1", beat.Id);

        var router = hub.Get<ITunnelRouter>();
        Assert.True(await router.IsOnlineAsync(key.Id, cts.Token));
        var presence = await hub.Get<ITunnelConnectionRegistry>().GetPresenceAsync(key.Id, cts.Token);
        // Presence names this hub's node id because AcceptAsync recorded it on the node that holds
        // the socket.
        Assert.Equal(CloudTestServices.NodeId, presence!.NodeId);

        // Cloud -> on-prem RPC: the peer sees { method, payload } and its reply comes back by id.
        var rpc = router.RpcAsync(key.Id, TunnelRpcMethods.Command, JsonSerializer.SerializeToElement(new { id = "go" }), cts.Token);
        // The RPC was started without awaiting so the peer can read and answer it here. Awaiting
        // it first would wait until the token cancels.
        var request = await peer.ReceiveAsync(cts.Token);
        Assert.Equal(TunnelMessageKind.RpcRequest, request!.Kind);
        // The request payload wraps the method name and the caller's arguments as { method,
        // payload }.
        Assert.Equal("Command", request.Payload!.Value.GetProperty("method").GetString());
        Assert.Equal("go", request.Payload.Value.GetProperty("payload").GetProperty("id").GetString());
        // The reply reuses the request's Id, which is how the router pairs it with the pending
        // call.
        await peer.SendAsync(new TunnelFrame
        {
            Channel = TunnelChannelType.Rpc, Kind = TunnelMessageKind.RpcResponse, Id = request.Id,
            Payload = TunnelJson.ToElement(new CommandResult { Ok = true }),
        }, cts.Token);
        var reply = await rpc;
        Assert.True(TunnelJson.DeserializePayload<CommandResult>(reply.Payload)!.Ok);

        var proxy = router.HttpProxyAsync(key.Id, new HttpProxyRequest { Method = "GET", Path = "/api/v1/status" }, cts.Token);
        var proxied = await peer.ReceiveAsync(cts.Token);
        // HttpProxy travels as an ordinary RPC request whose method is HttpProxy and whose payload
        // is the proxied request.
        Assert.Equal("HttpProxy", proxied!.Payload!.Value.GetProperty("method").GetString());
        Assert.Equal("/api/v1/status", proxied.Payload.Value.GetProperty("payload").GetProperty("path").GetString());
        await peer.SendAsync(new TunnelFrame
        {
            Channel = TunnelChannelType.Rpc, Kind = TunnelMessageKind.RpcResponse, Id = proxied.Id,
            Payload = TunnelJson.ToElement(new HttpProxyResponse { StatusCode = 200, BodyBase64 = Convert.ToBase64String("ok"u8.ToArray()) }),
        }, cts.Token);
        // The router turns the reply into an HttpProxyResponse with its status and base64 body
        // intact.
        var response = await proxy;
        Assert.Equal(200, response.StatusCode);
        Assert.Equal("ok", Encoding.UTF8.GetString(Convert.FromBase64String(response.BodyBase64!)));
    }

    [Fact]
    public async Task HttpProxy_ReplyWithoutStatus_BecomesBadGatewayCarryingTheError()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var hub = await CloudTunnelHub.StartAsync();
        var (key, plaintext) = await CloudTestServices.AddServerKeyAsync(hub.Services);
        await using var peer = await CloudTunnelTestPeer.ConnectAsync(hub.TunnelUri, plaintext, cts.Token);
        await peer.HelloAsync("show-pc", cts.Token);

        // An empty HttpProxyRequest is enough, since only the handling of the reply is under test.
        var proxy = hub.Get<ITunnelRouter>().HttpProxyAsync(key.Id, new HttpProxyRequest(), cts.Token);
        var proxied = await peer.ReceiveAsync(cts.Token);
        // The reply has an error field but no status code.
        await peer.SendAsync(new TunnelFrame
        {
            Channel = TunnelChannelType.Rpc, Kind = TunnelMessageKind.RpcResponse, Id = proxied!.Id,
            Payload = TunnelJson.ToElement(new { error = "script crashed" }),
        }, cts.Token);

        var response = await proxy;
        // The missing status becomes 502, and the error text is put into the body.
        Assert.Equal(502, response.StatusCode);
        Assert.Contains("script crashed", Encoding.UTF8.GetString(Convert.FromBase64String(response.BodyBase64!)));
    }

    [Fact]
    public async Task Reconnect_KeepsTheNewConnectionAndPresence()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var hub = await CloudTunnelHub.StartAsync();
        var (key, plaintext) = await CloudTestServices.AddServerKeyAsync(hub.Services);
        var registry = hub.Get<ITunnelConnectionRegistry>();

        await using var first = await CloudTunnelTestPeer.ConnectAsync(hub.TunnelUri, plaintext, cts.Token);
        await first.HelloAsync("old-pc", cts.Token);
        // The second peer connects with the same key before the first leaves, and its accept alone
        // replaces the first connection, before any Hello.
        await using var second = await CloudTunnelTestPeer.ConnectAsync(hub.TunnelUri, plaintext, cts.Token);

        // The replaced connection is closed by the cloud; its Disconnected has run by then.
        Assert.Null(await first.ReceiveAsync(cts.Token));
        await second.HelloAsync("new-pc", cts.Token);

        // The registry now holds the second connection, identified by the hostname from its Hello.
        Assert.True(registry.TryGetLocal(key.Id, out var live));
        Assert.True(live!.IsConnected);
        Assert.Equal("new-pc", live.Hello!.Hostname);
        Assert.NotNull(await registry.GetPresenceAsync(key.Id, cts.Token));

        // Once the new peer leaves, the registry and presence are cleared.
        await second.DisposeAsync();
        var router = hub.Get<ITunnelRouter>();
        // Removal follows the socket close, so the check polls every 20 ms for up to five seconds
        // before asserting.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (await router.IsOnlineAsync(key.Id, cts.Token) && DateTime.UtcNow < deadline)
            await Task.Delay(20, cts.Token);
        Assert.False(await router.IsOnlineAsync(key.Id, cts.Token));
        // Both the local registration and the online state are gone, not just one of them.
        Assert.False(registry.TryGetLocal(key.Id, out _));
    }
}
