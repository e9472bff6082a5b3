/*
 * Builds LiveKit access tokens as HS256-signed JWTs without any network call. Credentials come
 * from a delegate that is invoked on every token and every property read, so changed credentials
 * apply to the next token. GenerateToken and GenerateAdminToken each assemble a claims dictionary
 * with a video grant and hand it to Sign. Sign base64url-encodes the JSON header and payload and
 * appends an HMAC-SHA256 signature keyed by the API secret.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelreLia.Io.Intercom;

/// <summary>Hand-rolled LiveKit access tokens (HS256 JWT) per the LiveKit spec. Pure — no network.</summary>
public class LiveKitTokenService
{
    private readonly Func<LiveKitCredentials> _credentials;

    /// <summary>Reads the live credentials at sign time.</summary>
    public LiveKitTokenService(Func<LiveKitCredentials> credentials)
    {
        _credentials = credentials;
    }

    /// <summary>The tenant the current credentials are scoped to (<see cref="LiveKitCredentials.TenantId"/>).</summary>
    public string TenantId => _credentials().TenantId;

    /// <summary>The API key the current credentials sign with.</summary>
    public string ApiKey => _credentials().ApiKey;

    /// <summary>
    /// Throws ArgumentException for a blank identity or room name. Without ttl a token lasts 6
    /// hours, so iat 1000 gives exp 22600. The credentials are read once, so the key and the secret
    /// used come from the same snapshot.
    /// </summary>
    public string GenerateToken(string identity, string roomName, LiveKitGrantOptions grant,
        string? name = null, TimeSpan? ttl = null, Dictionary<string, string>? attributes = null)
    {
        if (string.IsNullOrWhiteSpace(identity)) throw new ArgumentException("Identity is required", nameof(identity));
        if (string.IsNullOrWhiteSpace(roomName)) throw new ArgumentException("Room name is required", nameof(roomName));

        var credentials = _credentials();
        var now = DateTimeOffset.UtcNow;
        var effectiveTtl = ttl ?? TimeSpan.FromHours(6);

        var video = new Dictionary<string, object?>
        {
            ["roomJoin"] = true,
            ["room"] = roomName,
            ["canPublish"] = grant.CanPublish,
            ["canSubscribe"] = grant.CanSubscribe,
            ["canUpdateOwnMetadata"] = grant.CanUpdateOwnMetadata,
            ["canPublishData"] = grant.CanPublishData,
        };
        // hidden and canPublishSources are added only when set, so the default payload carries
        // neither key.
        if (grant.Hidden)
            video["hidden"] = true;
        if (grant.CanPublishSources is { Count: > 0 })
            video["canPublishSources"] = grant.CanPublishSources.ToArray();

        // iss carries the API key that the signing secret belongs to; nbf equals iat, and jti is a
        // fresh 32-character hex GUID, so each token differs.
        var claims = new Dictionary<string, object?>
        {
            ["iss"] = credentials.ApiKey,
            ["sub"] = identity,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["nbf"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.Add(effectiveTtl).ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["video"] = video,
        };
        if (!string.IsNullOrWhiteSpace(name))
            claims["name"] = name;
        if (attributes is { Count: > 0 })
            claims["attributes"] = attributes;

        return Sign(claims, credentials.ApiSecret);
    }

    /// <summary>
    /// A short-lived (5 minute) room-admin token for the room service, scoped to one room,
    /// or to every room when <paramref name="roomName"/> is null. <paramref name="destinationRoom"/>
    /// is added to the grant when given.
    /// </summary>
    public string GenerateAdminToken(string? roomName = null, string? destinationRoom = null)
    {
        var credentials = _credentials();
        var now = DateTimeOffset.UtcNow;

        var video = new Dictionary<string, object?>
        {
            ["roomAdmin"] = true,
            ["roomList"] = true,
        };
        if (!string.IsNullOrWhiteSpace(roomName))
            video["room"] = roomName;
        if (!string.IsNullOrWhiteSpace(destinationRoom))
            video["destinationRoom"] = destinationRoom;

        // Expires 300 seconds after issue; for example, iat 1000 gives exp 1300.
        var claims = new Dictionary<string, object?>
        {
            ["iss"] = credentials.ApiKey,
            ["sub"] = "evlavel-admin",
            ["iat"] = now.ToUnixTimeSeconds(),
            ["nbf"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddMinutes(5).ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["video"] = video,
        };

        return Sign(claims, credentials.ApiSecret);
    }

    /// <summary>
    /// The header is fixed JSON; the signature is HMAC-SHA256 over the text header.payload,
    /// base64url-encoded and appended as the third segment.
    /// </summary>
    private static string Sign(Dictionary<string, object?> claims, string secret)
    {
        var header = B64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var payload = B64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signingInput = header + "." + payload;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(signingInput));
        return signingInput + "." + B64Url(signature);
    }

    /// <summary>
    /// Base64url without padding: bytes FB FF encode to +/8= in standard Base64 and become -_8
    /// here.
    /// </summary>
    private static string B64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
