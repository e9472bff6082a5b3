/*
 * Covers the RPCs an on-premises server makes to the cloud over the tunnel. The first test starts
 * a hub, registers a server key, connects a peer with the key's plaintext and says hello. It then
 * mints and revokes mobile codes, intercom invites and remote-browser invites, and checks the
 * results through the hub's own services. The second test calls TunnelInboundRpcHandler directly
 * with missing parameters, a foreign invite and an unknown method, and expects errors in the
 * responses rather than exceptions.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.IntercomInvites;
using TelreLia.Services.Cloud.Mobile;
using TelreLia.Services.Cloud.RemoteBrowser;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Tests.Cloud;

public sealed class CloudInboundRpcTests
{
    [Fact]
    public async Task OnPremRpcs_OverTheTunnel_MintAndRevokeCodesAndInvites()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var hub = await CloudTunnelHub.StartAsync();
        // The peer authenticates with the plaintext, while the stored key record supplies the id
        // that results are checked against.
        var (key, plaintext) = await CloudTestServices.AddServerKeyAsync(hub.Services);
        await using var peer = await CloudTunnelTestPeer.ConnectAsync(hub.TunnelUri, plaintext, cts.Token);
        // Connecting and saying hello make the server online, which MintMobileCode needs, as the
        // offline refusal in the second test shows.
        await peer.HelloAsync("show-pc", cts.Token);

        var code = await peer.CallAsync(TunnelRpcMethods.MintMobileCode, new MintMobileCodeRequest { DisplayName = "Phone" }, cts.Token);
        var redeemed = await hub.Get<MobileCodeService>().RedeemAsync(code.GetProperty("code").GetString()!, "127.0.0.1", "test", cts.Token);
        // The session from the redeemed code belongs to the key the peer connected with.
        Assert.Equal(key.Id, redeemed!.Value.Session.ServerKeyId);
        Assert.StartsWith("evlavel://cloud?c=", code.GetProperty("deepLink").GetString());

        var intercom = await peer.CallAsync(TunnelRpcMethods.MintIntercomInvite,
            new MintIntercomInviteRequest { AllowedChannelIds = ["stage"] }, cts.Token);
        var intercomUrl = intercom.GetProperty("url").GetString()!;
        var inviteId = intercom.GetProperty("inviteId").GetString()!;
        var revoke = await peer.CallAsync(TunnelRpcMethods.RevokeIntercomInvite, new RevokeIntercomInviteRequest { InviteId = inviteId }, cts.Token);
        // The response reports how many invites were revoked, here exactly the one just minted.
        Assert.Equal(1, revoke.GetProperty("revoked").GetInt32());
        // The invite token is the last path segment of the minted URL.
        var invite = await hub.Get<IntercomInviteService>().ResolveAsync(intercomUrl[(intercomUrl.LastIndexOf('/') + 1)..], cts.Token);
        Assert.True(invite!.Revoked);

        var browser = await peer.CallAsync(TunnelRpcMethods.MintRemoteBrowserInvite,
            new MintRemoteBrowserInviteRequest { SlotId = "slot-1", IsDefault = true }, cts.Token);
        Assert.StartsWith("https://cloud.example/join/", browser.GetProperty("url").GetString());
        var revokedSlot = await peer.CallAsync(TunnelRpcMethods.RevokeRemoteBrowserInvites, new RevokeRemoteBrowserInvitesRequest { SlotId = "slot-1" }, cts.Token);
        Assert.Equal(1, revokedSlot.GetProperty("revoked").GetInt32());
        // Revoking the slot's invites also leaves the slot with no default invite for this key.
        Assert.Null(await hub.Get<RemoteBrowserInviteDataProvider>().FindDefaultAsync(key.Id, "slot-1", cts.Token));
    }

    [Fact]
    public async Task HandleAsync_BadRequests_AnswerWithErrors()
    {
        using var sp = CloudTestServices.Create();
        var handler = sp.GetRequiredService<TunnelInboundRpcHandler>();

        // Another server's invite is not revoked; missing ids and unknown methods are refused.
        var (other, _) = await CloudTestServices.AddServerKeyAsync(sp);
        var minted = await sp.GetRequiredService<IntercomInviteService>().MintAsync(other.Id, new MintIntercomInviteRequest { AllowedChannelIds = ["a"] });
        Assert.Contains("revoked = 0", (await handler.HandleAsync("server-x", "RevokeIntercomInvite",
            JsonSerializer.SerializeToElement(new { inviteId = minted.InviteId }), default)).ToString());
        // A default JsonElement stands for a call that carries no parameters at all.
        Assert.Contains("inviteId is required", (await handler.HandleAsync("server-x", "RevokeIntercomInvite", default, default)).ToString());
        Assert.Contains("Unknown method 'Nope'", (await handler.HandleAsync("server-x", "Nope", default, default)).ToString());
        // A mobile code is minted only for a server that is online.
        Assert.Contains("offline", (await handler.HandleAsync("server-x", "MintMobileCode", default, default)).ToString());
        // Validation failures come back inside the typed response, with a null URL and an error
        // text, rather than as an exception.
        var noChannel = (MintIntercomInviteResponse)await handler.HandleAsync("server-x", "MintIntercomInvite", default, default);
        Assert.Null(noChannel.Url);
        Assert.Equal("At least one channel is required", noChannel.Error);
    }
}
