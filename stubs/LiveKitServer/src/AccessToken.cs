// Stand-in for the livekit-server program (the binary can't be had): checks the HS256 access tokens it is handed.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LiveKitServer;

/// <summary>A verified access token: who it is for and its <c>video</c> grant.</summary>
internal sealed class AccessToken
{
    public required string Identity { get; init; }
    public string? Name { get; init; }
    public required JsonElement Video { get; init; }
    public Dictionary<string, string> Attributes { get; init; } = new();

    /// <summary>The <c>room</c> of the grant, or null when the token names none.</summary>
    public string? Room => GrantString("room");

    public bool Grant(string name, bool defaultValue = false) =>
        Video.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.True : defaultValue;

    public string? GrantString(string name) =>
        Video.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Checks the signature against the secret of the key named by <c>iss</c>, then <c>nbf</c>/<c>exp</c>;
    /// returns the token, or null with the reason.
    /// </summary>
    public static AccessToken? Verify(string? jwt, IReadOnlyDictionary<string, string> keys, out string error)
    {
        error = "";
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            error = "missing or malformed token";
            return null;
        }
        try
        {
            using var header = JsonDocument.Parse(FromB64Url(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "HS256")
            {
                error = "unsupported algorithm";
                return null;
            }
            using var payload = JsonDocument.Parse(FromB64Url(parts[1]));
            var claims = payload.RootElement;
            var issuer = claims.TryGetProperty("iss", out var iss) ? iss.GetString() : null;
            if (issuer is null || !keys.TryGetValue(issuer, out var secret))
            {
                error = "unknown API key";
                return null;
            }
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, FromB64Url(parts[2])))
            {
                error = "invalid signature";
                return null;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (claims.TryGetProperty("exp", out var exp) && exp.GetInt64() < now)
            {
                error = "token expired";
                return null;
            }
            if (claims.TryGetProperty("nbf", out var nbf) && nbf.GetInt64() > now + 60)
            {
                error = "token not yet valid";
                return null;
            }
            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            if (claims.TryGetProperty("attributes", out var attrs) && attrs.ValueKind == JsonValueKind.Object)
                foreach (var a in attrs.EnumerateObject())
                    attributes[a.Name] = a.Value.GetString() ?? "";
            return new AccessToken
            {
                Identity = claims.TryGetProperty("sub", out var sub) ? sub.GetString() ?? "" : "",
                Name = claims.TryGetProperty("name", out var name) ? name.GetString() : null,
                Video = claims.TryGetProperty("video", out var video) ? video.Clone() : JsonDocument.Parse("{}").RootElement,
                Attributes = attributes,
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            error = "malformed token";
            return null;
        }
    }

    private static byte[] FromB64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
