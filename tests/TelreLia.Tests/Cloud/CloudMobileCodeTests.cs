/*
 * Exercises the phone pairing flow against the in-memory cloud services. A code is minted for a
 * server that has a fresh presence row, redeemed once into a session and bearer token, validated
 * and then revoked. The second test covers the refusals: an offline server, an expired code and
 * repeated wrong guesses against one code prefix. The last test checks the session usability rule
 * directly, without any provider.
 */
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Mobile;

namespace TelreLia.Tests.Cloud;

public sealed class CloudMobileCodeTests
{
    [Fact]
    public async Task MintRedeemAndValidate_LinksAPhoneOnce()
    {
        using var sp = CloudTestServices.Create();
        var mobile = sp.GetRequiredService<MobileCodeService>();
        await CloudTestServices.SetOnlineElsewhereAsync(sp, "srv-1");

        // The code is two groups of four from a character class that leaves out I, L, O and U, and
        // the scopes passed in are stored on the minted entity.
        var (code, entity) = (await mobile.MintAsync("srv-1", "Stage phone", ["decks"]))!.Value;
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$", code);
        Assert.Equal(["decks"], entity.Scopes);

        // Typed by hand: lower case, no dash.
        var (session, token) = (await mobile.RedeemAsync(code.Replace("-", "").ToLowerInvariant(), "127.0.0.1", "iPhone"))!.Value;
        Assert.Equal("srv-1", session.ServerKeyId);
        Assert.Equal("Stage phone", session.DisplayName);
        Assert.Equal(session.Id, (await mobile.ValidateSessionAsync(token))!.Id);

        // A code redeems only once, so the same code now yields null rather than a second session.
        Assert.Null(await mobile.RedeemAsync(code, "127.0.0.1", null));
        Assert.True(await mobile.RevokeSessionAsync(session.Id));
        Assert.Null(await mobile.ValidateSessionAsync(token));
    }

    [Fact]
    public async Task MintAndRedeem_RefusedWhenOfflineExpiredOrRateLimited()
    {
        using var sp = CloudTestServices.Create();
        var mobile = sp.GetRequiredService<MobileCodeService>();
        // No presence row exists for srv-off, so minting is refused with null instead of throwing.
        Assert.Null(await mobile.MintAsync("srv-off"));

        await CloudTestServices.SetOnlineElsewhereAsync(sp, "srv-1");
        var (code, entity) = (await mobile.MintAsync("srv-1"))!.Value;
        // Backdating the returned entity by one second is enough to make the redeem below fail as
        // expired.
        entity.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        Assert.Null(await mobile.RedeemAsync(code, "127.0.0.1", null));

        var (fresh, _) = (await mobile.MintAsync("srv-1"))!.Value;
        // Each wrong guess keeps the fresh code's first group and replaces the second, so every
        // failure counts against the same prefix.
        for (var i = 0; i < MobileCodeService.MaxRedeemFailuresPerPrefix; i++)
            Assert.Null(await mobile.RedeemAsync(fresh[..4] + "-0000", null, null));
        // Ten failures against one prefix lock it, even for the right code.
        await Assert.ThrowsAsync<MobileRateLimitedException>(() => mobile.RedeemAsync(fresh, null, null));
    }

    [Fact]
    public void IsUsable_KeepsLegacyExpiringSessionsButNotRevokedOnes()
    {
        var issued = DateTimeOffset.UtcNow.AddDays(-3);
        var now = DateTimeOffset.UtcNow;
        // A session whose expiry sits exactly LegacySessionTtl after issue is still usable three
        // days on. One that expired an hour after issue is not, and a revoked session fails even
        // with default dates.
        Assert.True(MobileCodeService.IsUsable(new MobileSession { IssuedAt = issued, ExpiresAt = issued.Add(MobileCodeService.LegacySessionTtl) }, now));
        Assert.False(MobileCodeService.IsUsable(new MobileSession { IssuedAt = issued, ExpiresAt = issued.AddHours(1) }, now));
        Assert.False(MobileCodeService.IsUsable(new MobileSession { Revoked = true }, now));
    }
}
