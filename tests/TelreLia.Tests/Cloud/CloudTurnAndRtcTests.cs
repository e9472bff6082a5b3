/*
 * Checks the TURN and RTC rewriting used for mobile clients going through the cloud.
 * TurnCredentialService.Mint gives a username of the form expiry:user and an HMAC password that
 * expires after the set lifetime. MobileRtcJoinPaths turns the cloud base URL into a websocket
 * relay URL and decides which request paths need rewriting. It then rewrites a join response so
 * that every RTC URL and TURN block points at the cloud relay.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Mobile;
using TelreLia.Services.Cloud.Turn;

namespace TelreLia.Tests.Cloud;

public sealed class CloudTurnAndRtcTests
{
    [Fact]
    public void TurnCredentials_AreTimeLimitedHmacOfTheUsername()
    {
        var options = new TurnOptions { SharedSecret = "turn-secret", CredentialTtlSeconds = 600, Realm = "cloud.example" };
        var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var creds = new TurnCredentialService(Options.Create(options)).Mint("guest-1");

        // The lower bound is the clock before Mint and the upper bound the clock after it, so
        // expiry must be "now plus 600 s" for some moment inside the call.
        Assert.InRange(creds.ExpiresAtUnix, before + 600, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600);
        Assert.Equal($"{creds.ExpiresAtUnix}:guest-1", creds.Username);
        // The password is recomputed here as base64 HMAC-SHA1 keyed by the shared secret over the
        // full "expiry:user" username, so a relay holding the same secret can check it without
        // state.
        var expected = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes("turn-secret"), Encoding.UTF8.GetBytes(creds.Username)));
        Assert.Equal(expected, creds.Password);
        Assert.Equal(options.Uris, creds.Uris);
    }

    [Fact]
    public void RewriteAndStampTurn_PointsRtcAtTheCloudRelay()
    {
        // An https base gives wss and an http base gives ws; the trailing slash on the base is not
        // doubled before "/livekit/k1".
        var relay = MobileRtcJoinPaths.CloudSignalingUrl("https://cloud.example/", "k1");
        Assert.Equal("wss://cloud.example/livekit/k1", relay);
        Assert.Equal("ws://127.0.0.1:8080/livekit/k1", MobileRtcJoinPaths.CloudSignalingUrl("http://127.0.0.1:8080", "k1"));
        // Only the room join path is rewritten; the plain room list passes through untouched.
        Assert.True(MobileRtcJoinPaths.RequiresRtcRewrite("/api/v1/intercom/rooms/a/join"));
        Assert.False(MobileRtcJoinPaths.RequiresRtcRewrite("/api/v1/intercom/rooms"));

        var creds = new TurnCredentials("u", "p", ["turn:cloud.example:3478"], "cloud.example", 1);
        var json = MobileRtcJoinPaths.RewriteAndStampTurn(
            "{\"rtcUrlRelay\":\"ws://old\",\"rtcUrl\":\"ws://lan:7880\",\"turn\":{\"username\":\"lan\"},\"rooms\":[{\"rtcUrl\":\"ws://x\"}],\"name\":\"a\"}",
            relay, creds);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The input already holds an old rtcUrlRelay and a LAN turn block, so a count of one shows
        // they are replaced rather than added beside the new ones.
        Assert.Equal(1, root.EnumerateObject().Count(p => p.Name == "rtcUrlRelay"));
        Assert.Equal(relay, root.GetProperty("rtcUrl").GetString());
        Assert.Equal(relay, root.GetProperty("rtcUrlRelay").GetString());
        Assert.Equal("u", root.GetProperty("turn").GetProperty("username").GetString());
        Assert.Equal(1, root.EnumerateObject().Count(p => p.Name == "turn"));
        // directRtcUrls does not exist in the input; the rewrite adds it as an empty array so
        // clients find no direct LAN route.
        Assert.Equal(0, root.GetProperty("directRtcUrls").GetArrayLength());
        // Nested room objects are stamped too, with the relay URL and the full credentials.
        var room = root.GetProperty("rooms")[0];
        Assert.Equal(relay, room.GetProperty("rtcUrlRelay").GetString());
        Assert.Equal("p", room.GetProperty("turn").GetProperty("password").GetString());
        // Fields unrelated to RTC come through unchanged.
        Assert.Equal("a", root.GetProperty("name").GetString());
    }
}
