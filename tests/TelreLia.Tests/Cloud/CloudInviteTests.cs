/*
 * Exercises the invite services through the DI registrations the program uses. Intercom invites
 * are minted, resolved by the last segment of their URL, checked by the static rule methods, used
 * and revoked. Remote-browser invites keep one default per slot and filter joiners by email. The
 * occupant JWT service is driven by a controllable clock to cover signatures, tampering, expiry
 * and rotation.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Services.Cloud;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.IntercomInvites;
using TelreLia.Services.Cloud.RemoteBrowser;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Tests.Cloud;

public sealed class CloudInviteTests
{
    /// <summary>The README's example, as written there.</summary>
    [Fact]
    public async Task ReadmeExample_MintsAndResolvesAnIntercomInvite()
    {
        // The only configuration supplied is the Mongo section, bound below through
        // MongoOptions.SectionName.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Mongo:ConnectionString"] = "memory" })
            .Build();
        using var services = new ServiceCollection()
            .AddLogging()
            .Configure<MongoOptions>(config.GetSection(MongoOptions.SectionName))
            .AddEvlaVelCloudServices()
            .BuildServiceProvider();

        var invites = services.GetRequiredService<IntercomInviteService>();
        var minted = await invites.MintAsync("server-1", new MintIntercomInviteRequest { AllowedChannelIds = ["stage", "foh"] });
        var url = minted.Url!;
        // The invite token is the URL's last path segment.
        var invite = await invites.ResolveAsync(url[(url.LastIndexOf('/') + 1)..]);
        Console.WriteLine($"{url} -> invite {invite!.Id}, channels {string.Join(", ", invite.AllowedChannelIds)}");

        Assert.StartsWith("https://sscloud.example/intercom/", minted.Url);
        Assert.Equal(minted.InviteId, invite.Id);
        Assert.Equal(["stage", "foh"], invite.AllowedChannelIds);
    }

    [Fact]
    public async Task IntercomPasswordInvite_JoinRulesAndGuestSession()
    {
        using var sp = CloudTestServices.Create();
        var invites = sp.GetRequiredService<IntercomInviteService>();
        // The channels are cleaned to ["Stage"]: trimmed, the empty entry dropped, and "stage"
        // removed as a case-insensitive duplicate of the first spelling. The auth mode is stored
        // lowercased.
        var minted = await invites.MintAsync("srv-1", new MintIntercomInviteRequest
        {
            AllowedChannelIds = [" Stage", "stage", ""], AuthMode = "Password", Password = "pw-123456",
            DefaultActionDecks = ["d1"], OptionalActionDecks = ["D1", "d2"], MaxUses = 1,
        });
        var invite = (await invites.ResolveAsync(minted.Url![(minted.Url.LastIndexOf('/') + 1)..]))!;
        Assert.Equal(["Stage"], invite.AllowedChannelIds);
        Assert.Equal("password", invite.AuthMode);

        var now = DateTimeOffset.UtcNow;
        // ValidateJoin returns null when a join is allowed and otherwise the message to show, here
        // for a missing, a wrong and then the right password.
        Assert.Equal("Password required.", IntercomInviteRules.ValidateJoin(invite, now, null, "Ann", null, false));
        Assert.Equal("Incorrect password.", IntercomInviteRules.ValidateJoin(invite, now, null, "Ann", "nope", false));
        Assert.Null(IntercomInviteRules.ValidateJoin(invite, now, null, "Ann", "pw-123456", false));

        // With MaxUses = 1, recording this use exhausts the invite.
        await invites.RecordUseAsync(invite);
        var (session, token) = await invites.IssueOccupantSessionAsync(invite, null, "Ann");
        // The default ["d1"] and the optional ["D1", "d2"] merge to ["d1", "d2"], so "D1" is
        // dropped as a case-insensitive duplicate of "d1".
        Assert.Equal(["d1", "d2"], session.AllowedDeckIds);
        Assert.StartsWith("guest:", session.GuestIdentity);
        Assert.Equal(session.Id, (await invites.ValidateOccupantSessionAsync(token))!.Id);

        // Used up for newcomers; the occupant may rejoin until the invite is revoked.
        Assert.Equal("This invite has no remaining uses.", IntercomInviteRules.ValidateJoin(invite, now, null, "Bob", "pw-123456", false));
        // The final true lets an existing occupant back in without the password, even though no
        // uses remain.
        Assert.Null(IntercomInviteRules.ValidateJoin(invite, now, null, "Ann", null, true));
        Assert.Equal(1, await invites.RevokeAsync("srv-1", invite.Id));
        // Revoking is idempotent: the second call changes nothing and reports 0.
        Assert.Equal(0, await invites.RevokeAsync("srv-1", invite.Id));
        Assert.Equal("This invite is no longer valid.", IntercomInviteRules.ValidatePreview(invite, now, null));

        Assert.Equal("Unknown auth mode", (await invites.MintAsync("srv-1", new MintIntercomInviteRequest { AllowedChannelIds = ["a"], AuthMode = "magic" })).Error);
        // Password mode with no password given is refused at mint time.
        Assert.NotNull((await invites.MintAsync("srv-1", new MintIntercomInviteRequest { AllowedChannelIds = ["a"], AuthMode = "password" })).Error);
    }

    [Fact]
    public async Task RemoteBrowserInvite_OneDefaultPerSlot_AndOccupantSession()
    {
        using var sp = CloudTestServices.Create();
        var service = sp.GetRequiredService<RemoteBrowserInviteService>();
        var first = await service.MintAsync("srv-1", new MintRemoteBrowserInviteRequest { SlotId = "s1", IsDefault = true, MaxUses = 3 });
        // Minting a second default for slot "s1" revokes the first.
        var second = await service.MintAsync("srv-1", new MintRemoteBrowserInviteRequest { SlotId = "s1", IsDefault = true });
        Assert.StartsWith("https://cloud.example/join/", second.Url);

        var old = (await service.ResolveAsync(first.Url![(first.Url.LastIndexOf('/') + 1)..]))!;
        var current = (await service.ResolveAsync(second.Url![(second.Url.LastIndexOf('/') + 1)..]))!;
        Assert.True(old.Revoked);
        // The replaced invite is expected to have its use limit cleared.
        Assert.Null(old.MaxUses);
        // With no slot name given, the invite gets "Remote Slot".
        Assert.Equal("Remote Slot", current.SlotName);
        Assert.Equal("This invite is no longer valid.", RemoteBrowserInviteRules.Validate(old, DateTimeOffset.UtcNow, null, false));

        current.RequireAuth = true;
        current.AllowedEmails = ["example.org", "@crew.example", "boss@example.com"];
        Assert.Equal("Sign in to join this slot.", RemoteBrowserInviteRules.Validate(current, DateTimeOffset.UtcNow, null, false));
        Assert.Null(RemoteBrowserInviteRules.Validate(current, DateTimeOffset.UtcNow, "Ann@Example.org", false));
        Assert.Null(RemoteBrowserInviteRules.Validate(current, DateTimeOffset.UtcNow, "x@crew.example", false));
        Assert.NotNull(RemoteBrowserInviteRules.Validate(current, DateTimeOffset.UtcNow, "ann@badexample.org", false));

        var (session, token) = await service.IssueOccupantSessionAsync(current, "ann@example.org", "Ann");
        // The token is trimmed before it is checked.
        Assert.Equal("s1", (await service.ValidateOccupantSessionAsync(" " + token + " "))!.SlotId);
        Assert.Null(await service.ValidateOccupantSessionAsync("wrong"));
        Assert.Equal(1, await service.RevokeForSlotAsync("srv-1", "s1"));
        // Revoking the slot's invites does not end a session that was already issued.
        Assert.Equal(session.Id, (await service.ValidateOccupantSessionAsync(token))!.Id);
    }

    [Fact]
    public void OccupantJwt_ValidatesSignatureExpiryAndRotation()
    {
        var clock = new CloudTestClock(DateTimeOffset.UtcNow);
        // The pepper keys the signature, so the same token fails under "other-pepper".
        var jwt = new RemoteBrowserOccupantJwtService("test-pepper", clock);
        var claims = new RemoteBrowserOccupantJwtClaims
        {
            OccupantId = "o1", SlotId = "s1", InviteId = "i1", ServerKeyId = "k1", AllowedDeckIds = ["d1", "d2"], ViewOnly = true,
        };

        var token = jwt.Mint(claims);
        var read = jwt.Validate(token)!;
        Assert.True(read.Matches(claims));
        Assert.True(read.AllowsDeck("d2"));
        Assert.False(read.AllowsDeck("D2"));
        Assert.Null(new RemoteBrowserOccupantJwtService("other-pepper", clock).Validate(token));
        var parts = token.Split('.');
        // Appending a character to the payload must break the signature check.
        Assert.Null(jwt.Validate(parts[0] + "." + parts[1] + "x." + parts[2]));

        // With unchanged claims on a fresh token, the same token instance is handed back.
        Assert.Same(token, jwt.MintOrRotate(claims, token));
        // Dropping "d2" from the claims forces a new token even though the old one is still valid.
        Assert.NotEqual(token, jwt.MintOrRotate(new RemoteBrowserOccupantJwtClaims
        {
            OccupantId = "o1", SlotId = "s1", InviteId = "i1", ServerKeyId = "k1", AllowedDeckIds = ["d1"], ViewOnly = true,
        }, token));
        clock.Now += TimeSpan.FromMinutes(3);
        // Three minutes later the claims still match, yet a new token is minted. Three more
        // minutes and the original token is rejected, so its lifetime is over three and at most
        // six minutes.
        Assert.NotEqual(token, jwt.MintOrRotate(claims, token));
        clock.Now += TimeSpan.FromMinutes(3);
        Assert.Null(jwt.Validate(token));
    }
}
