/*
 * Checks the LiveKit JWTs built by LiveKitTokenService by verifying each signature with the stored
 * secret and reading the claims. Each role's grant must write only the flags that role allows.
 * Admin tokens last five minutes and are scoped to rooms only when rooms are given. The
 * credentials file must persist and be replaced when it is incomplete or unreadable. The rendered
 * server YAML must use CRLF line endings and name its ports and signing key. Each test instance
 * gets its own credentials directory, removed in Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.Intercom;

public sealed class IntercomTokenTests : IDisposable
{
    /// <summary>
    /// A fresh directory for each test instance, so every test generates its own credentials.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "telrelia-intercom-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Only a missing directory is ignored, in case a test never created it.
        try { Directory.Delete(_dir, recursive: true); } catch (DirectoryNotFoundException) { }
    }

    [Fact]
    public void Join_token_is_signed_with_the_stored_secret_and_carries_the_grant()
    {
        var credentials = LiveKitCredentials.LoadOrCreate(_dir);
        // The service gets credentials through a callback that reloads the same file, so it signs
        // with the secret read above.
        var tokens = new LiveKitTokenService(() => LiveKitCredentials.LoadOrCreate(_dir));

        var jwt = tokens.GenerateToken("user:ann", "t1-ch-abc", LiveKitGrantOptions.Station(allowVideo: false), "Ann",
            attributes: new Dictionary<string, string> { ["bps.device"] = "desk" });

        var claims = Verify(jwt, credentials.ApiSecret);
        Assert.Equal(credentials.ApiKey, claims.GetProperty("iss").GetString());
        Assert.Equal("user:ann", claims.GetProperty("sub").GetString());
        Assert.Equal("Ann", claims.GetProperty("name").GetString());
        Assert.Equal("desk", claims.GetProperty("attributes").GetProperty("bps.device").GetString());
        // Join tokens last six hours by default: exp minus nbf is 21600 seconds.
        Assert.Equal(6 * 3600, claims.GetProperty("exp").GetInt64() - claims.GetProperty("nbf").GetInt64());
        var video = claims.GetProperty("video");
        Assert.True(video.GetProperty("roomJoin").GetBoolean());
        Assert.Equal("t1-ch-abc", video.GetProperty("room").GetString());
        Assert.True(video.GetProperty("canPublish").GetBoolean());
        Assert.True(video.GetProperty("canPublishData").GetBoolean());
        // With allowVideo false, the station may publish only its microphone, and hidden is left
        // out entirely.
        Assert.Equal(["microphone"], video.GetProperty("canPublishSources").EnumerateArray().Select(e => e.GetString()));
        Assert.False(video.TryGetProperty("hidden", out _));
    }

    [Fact]
    public void Grants_write_only_what_the_role_allows()
    {
        var tokens = new LiveKitTokenService(() => LiveKitCredentials.LoadOrCreate(_dir));
        var secret = LiveKitCredentials.LoadOrCreate(_dir).ApiSecret;

        // A one-minute ttl is passed only to show it is accepted; the test checks the monitor's
        // flags, not its lifetime.
        var monitor = Verify(tokens.GenerateToken("monitor:1", "r", LiveKitGrantOptions.Monitor(), ttl: TimeSpan.FromMinutes(1)), secret)
            .GetProperty("video");
        Assert.False(monitor.GetProperty("canPublish").GetBoolean());
        Assert.False(monitor.GetProperty("canUpdateOwnMetadata").GetBoolean());
        Assert.True(monitor.GetProperty("hidden").GetBoolean());

        var station = Verify(tokens.GenerateToken("s", "r", LiveKitGrantOptions.Station()), secret).GetProperty("video");
        // With default options the station gets no canPublishSources list at all, so no source
        // limit is written.
        Assert.False(station.TryGetProperty("canPublishSources", out _));

        var bridge = Verify(tokens.GenerateToken("b", "r", LiveKitGrantOptions.BridgePublisher()), secret).GetProperty("video");
        Assert.False(bridge.GetProperty("canSubscribe").GetBoolean());

        // A whitespace identity and an empty room both throw.
        Assert.Throws<ArgumentException>(() => tokens.GenerateToken(" ", "r", LiveKitGrantOptions.Listener()));
        Assert.Throws<ArgumentException>(() => tokens.GenerateToken("x", "", LiveKitGrantOptions.Listener()));
    }

    [Fact]
    public void Admin_token_is_short_lived_and_scoped_only_when_asked()
    {
        var tokens = new LiveKitTokenService(() => LiveKitCredentials.LoadOrCreate(_dir));
        var secret = LiveKitCredentials.LoadOrCreate(_dir).ApiSecret;

        var all = Verify(tokens.GenerateAdminToken(), secret);
        // Admin tokens last 300 seconds, measured from iat.
        Assert.Equal(300, all.GetProperty("exp").GetInt64() - all.GetProperty("iat").GetInt64());
        Assert.True(all.GetProperty("video").GetProperty("roomAdmin").GetBoolean());
        Assert.True(all.GetProperty("video").GetProperty("roomList").GetBoolean());
        // Without arguments the admin token has no room claim and so is not limited to one room.
        Assert.False(all.GetProperty("video").TryGetProperty("room", out _));

        var forward = Verify(tokens.GenerateAdminToken("src", "dst"), secret).GetProperty("video");
        Assert.Equal("src", forward.GetProperty("room").GetString());
        // The two arguments become room and destinationRoom.
        Assert.Equal("dst", forward.GetProperty("destinationRoom").GetString());
    }

    [Fact]
    public void Credentials_persist_and_an_incomplete_file_is_replaced()
    {
        var first = LiveKitCredentials.LoadOrCreate(_dir);
        var again = LiveKitCredentials.LoadOrCreate(_dir);
        Assert.Equal((first.ApiKey, first.ApiSecret, first.TenantId), (again.ApiKey, again.ApiSecret, again.TenantId));
        Assert.StartsWith("evlavel_", first.ApiKey);
        // The asserted key prefix and a 64-character secret are what new credentials must have.
        Assert.Equal(64, first.ApiSecret.Length);

        // A file with an empty secret counts as incomplete, so both key and secret are
        // regenerated, not just the secret.
        File.WriteAllText(Path.Combine(_dir, "livekit-credentials.json"),
            $$"""{"ApiKey":"{{first.ApiKey}}","ApiSecret":"","TenantId":"{{first.TenantId}}"}""");
        var replaced = LiveKitCredentials.LoadOrCreate(_dir);
        Assert.NotEqual(first.ApiSecret, replaced.ApiSecret);
        Assert.NotEqual(first.ApiKey, replaced.ApiKey);

        // Unparseable JSON is replaced with fresh credentials instead of throwing.
        File.WriteAllText(Path.Combine(_dir, "livekit-credentials.json"), "{not json");
        Assert.NotEqual(replaced.ApiKey, LiveKitCredentials.LoadOrCreate(_dir).ApiKey);
    }

    [Fact]
    public void Server_yaml_names_the_ports_and_the_signing_key()
    {
        var yaml = LiveKitServerYaml.Render(7900, 7901, 50000, 50019, "show_k", "s3cret");
        var lines = yaml.Split("\r\n");

        // After removing every CRLF no bare newline remains, so the output uses CRLF line endings
        // only.
        Assert.DoesNotContain('\n', yaml.Replace("\r\n", ""));
        Assert.Contains("port: 7900", lines);
        Assert.Contains("  tcp_port: 7901", lines);
        Assert.Contains("  port_range_start: 50000", lines);
        Assert.Contains("  port_range_end: 50019", lines);
        // The signing key must be the line right after "keys:", indented two spaces.
        Assert.Equal("  show_k: s3cret", lines[Array.IndexOf(lines, "keys:") + 1]);
    }

    /// <summary>Checks the HS256 signature with <paramref name="secret"/> and returns the claims.</summary>
    private static JsonElement Verify(string jwt, string secret)
    {
        // A JWT is header, payload and signature, each base64url-encoded and joined by dots.
        var parts = jwt.Split('.');
        Assert.Equal(3, parts.Length);
        var header = JsonDocument.Parse(FromB64Url(parts[0])).RootElement;
        Assert.Equal("HS256", header.GetProperty("alg").GetString());
        // The HMAC covers the encoded header and payload exactly as sent, joined by a dot.
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
        Assert.Equal(expected, FromB64Url(parts[2]));
        // Clone keeps the claims usable after the parsed document goes out of scope.
        return JsonDocument.Parse(FromB64Url(parts[1])).RootElement.Clone();
    }

    private static byte[] FromB64Url(string text)
    {
        // Base64url uses '-' and '_' and leaves out padding; these are mapped back to '+' and '/'.
        var b64 = text.Replace('-', '+').Replace('_', '/');
        // Padding brings the length up to a multiple of 4: length 43 gets one '=', length 44 gets
        // none because (4 - 0) % 4 is 0.
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
