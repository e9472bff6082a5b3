/*
 * Tests webhook delivery from a public webhook id to a script run on a show server.
 * WebhookDeliveryService looks up the mapping and applies its source CIDR and required header
 * checks. It then wraps the body in a "cloud-webhook" envelope and proxies a POST over the
 * server's tunnel, waiting for the response that carries the same frame id. Each delivery, refused
 * or not, writes a "webhook" row to the cloud audit log.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.Tunnel;
using TelreLia.Services.Cloud.Webhooks;

namespace TelreLia.Tests.Cloud;

public sealed class CloudWebhookDeliveryTests
{
    [Fact]
    public async Task Deliver_ThroughTheTunnel_PostsEnvelopeToScriptRunAndAudits()
    {
        // One 20 second token bounds every await, so a frame that never arrives fails the test
        // instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var hub = await CloudTunnelHub.StartAsync();
        // The plaintext key is what the test peer presents to the tunnel to stand in as the show
        // server for account acct-7.
        var (key, plaintext) = await CloudTestServices.AddServerKeyAsync(hub.Services, owner: "acct-7");
        await hub.Get<WebhookMappingDataProvider>().InsertAsync(new WebhookMapping
        {
            PublicId = "wh1", ServerKeyId = key.Id, ScriptId = "script 9", AllowedCidrs = ["127.0.0.0/8"],
        }, cts.Token);
        await using var peer = await CloudTunnelTestPeer.ConnectAsync(hub.TunnelUri, plaintext, cts.Token);
        // The hello registers the peer as an online server; without it delivery would fail as
        // offline.
        await peer.HelloAsync("show-pc", cts.Token);

        // Not awaited yet: the delivery stays pending until the peer answers the proxied request
        // below.
        var delivery = hub.Get<WebhookDeliveryService>().DeliverAsync(
            "wh1", "{\"n\":1}"u8.ToArray(), "application/json", "127.0.0.1", null, cts.Token);
        var frame = await peer.ReceiveAsync(cts.Token);
        // The HTTP request sits in a nested "payload" property of the RPC frame payload.
        var request = TunnelJson.DeserializePayload<HttpProxyRequest>(frame!.Payload!.Value.GetProperty("payload"))!;
        Assert.Equal("POST", request.Method);
        // The space in the script id is percent-encoded into the path.
        Assert.Equal("/api/v1/scripts/script%209/run", request.Path);
        using var envelope = JsonDocument.Parse(Convert.FromBase64String(request.BodyBase64!));
        Assert.Equal("cloud-webhook", envelope.RootElement.GetProperty("kind").GetString());
        // The webhook body is carried inside the envelope as a string, not as parsed JSON.
        Assert.Equal("{\"n\":1}", envelope.RootElement.GetProperty("body").GetString());
        // The reply reuses the request frame's Id, which is how the hub matches it to the waiting
        // delivery.
        await peer.SendAsync(new TunnelFrame
        {
            Channel = TunnelChannelType.Rpc, Kind = TunnelMessageKind.RpcResponse, Id = frame.Id,
            Payload = TunnelJson.ToElement(new HttpProxyResponse { StatusCode = 202, BodyBase64 = Convert.ToBase64String("queued"u8.ToArray()) }),
        }, cts.Token);

        Assert.Equal(202, (await delivery).StatusCode);
        // Audit rows are read back by account and kind, so the row must have been tied to acct-7
        // through the server key.
        var (rows, _) = await hub.Get<CloudAuditLogDataProvider>().QueryAsync("acct-7", "webhook", null, null, null, ct: cts.Token);
        var row = Assert.Single(rows);
        Assert.Equal(202, row.HttpStatus);
        // The proxied response body ends up in the audit row as text.
        Assert.Equal("queued", row.ResponseBody);
        Assert.False(row.IsError);
    }

    [Fact]
    public async Task Deliver_RefusedOrOffline_ThrowsAndAuditsWithoutReachingTheServer()
    {
        // No tunnel hub is started here, so no server is ever online and allowed calls end as
        // offline.
        using var sp = CloudTestServices.Create();
        var (key, _) = await CloudTestServices.AddServerKeyAsync(sp, owner: "acct-8");
        var mappings = sp.GetRequiredService<WebhookMappingDataProvider>();
        await mappings.InsertAsync(new WebhookMapping
        {
            PublicId = "guarded", ServerKeyId = key.Id, ScriptSlug = "lights",
            AllowedCidrs = ["10.20.0.0/16"], RequiredHeaders = new() { ["X-Key"] = "s3cret" },
        });
        await mappings.InsertAsync(new WebhookMapping { PublicId = "open", ServerKeyId = key.Id, ScriptSlug = "lights" });
        await mappings.InsertAsync(new WebhookMapping { PublicId = "off", ServerKeyId = key.Id, Enabled = false });
        var service = sp.GetRequiredService<WebhookDeliveryService>();
        var body = Encoding.UTF8.GetBytes("x");
        var goodHeaders = new Dictionary<string, string> { ["x-key"] = "s3cret" };

        await Assert.ThrowsAsync<WebhookForbiddenException>(() => service.DeliverAsync("guarded", body, null, "127.0.0.1", goodHeaders));
        // The source is allowed, but the header value differs in case, so the value compare is
        // case-sensitive. The next call passes with a lower-case header name and an IPv4-mapped
        // IPv6 source, so names and mapped addresses are matched loosely.
        await Assert.ThrowsAsync<WebhookForbiddenException>(() => service.DeliverAsync("guarded", body, null, "10.20.3.4",
            new Dictionary<string, string> { ["X-Key"] = "S3CRET" }));
        // Allowed source and header: only the server being offline stops it.
        await Assert.ThrowsAsync<TunnelOfflineException>(() => service.DeliverAsync("guarded", body, null, "::ffff:10.20.3.4", goodHeaders));
        // A mapping with no CIDRs or headers accepts a call that gives no source address.
        await Assert.ThrowsAsync<TunnelOfflineException>(() => service.DeliverAsync("open", body, null));
        // A disabled mapping is reported as not found rather than forbidden.
        await Assert.ThrowsAsync<WebhookNotFoundException>(() => service.DeliverAsync("off", body, null));

        // Refused calls are audited before the key is read, so without an account.
        var rows = (await sp.GetRequiredService<CloudAuditLogDataProvider>().FindAsync(r => r.Kind == "webhook"))
            .OrderBy(r => r.CreatedAt).ToList();
        // Statuses are in call order: two refusals, two offline failures, one not-found.
        Assert.Equal(new int?[] { 403, 403, 503, 503, 404 }, rows.Select(r => r.HttpStatus).ToArray());
        Assert.Equal(new[] { null, null, "acct-8", "acct-8", null }, rows.Select(r => r.AccountId).ToArray());
        // Offline failures count as errors just like refusals.
        Assert.All(rows, r => Assert.True(r.IsError));
    }
}
