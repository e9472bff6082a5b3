/*
 * Issues and checks short-lived HS256 JSON Web Tokens for remote browser occupants, using a
 * signing key derived once from the configured pepper. Mint serializes a fixed header and a claim
 * payload as base64url and signs "header.body". Validate reverses this: it checks the signature in
 * constant time, then issuer, audience, scope and expiry, and rebuilds a
 * RemoteBrowserOccupantJwtClaims. MintOrRotate hands back a presented token unchanged while it
 * still carries the desired claims and has more than RotateWhenRemaining left, and mints a new one
 * otherwise. The claims class provides the deck, source and identity comparisons used by that
 * decision and by callers.
 */
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TelreLia.Services.Cloud.Data;
using Microsoft.Extensions.Options;

namespace TelreLia.Services.Cloud.RemoteBrowser;

/// <summary>
/// Short-lived, self-contained occupant token for the Remote Browser Slot control plane.
/// <para>
/// This is NOT the durable Mongo occupant session; it is a stateless HMAC(SHA-256) JWT
/// that can be verified without a database lookup.
/// </para>
/// <para>
/// Signing key = <c>HMACSHA256(key: HashPepper, data: "evlavel.rbs.occupant.jwt.v1")</c>,
/// a key derived for this token type rather than the pepper itself.
/// </para>
/// <para>
/// Rotation: when fewer than <see cref="RotateWhenRemaining"/> remain, callers should
/// mint a replacement before expiry (<see cref="MintOrRotate"/> does this when the presented
/// token still projects onto the same slot/claims).
/// </para>
/// </summary>
public sealed class RemoteBrowserOccupantJwtService
{
    /// <summary>
    /// These three values are written into every minted token. Validate compares each one when it
    /// is present in the payload.
    /// </summary>
    public const string Issuer = "evlavel-cloud-remote-browser";
    public const string Audience = "evlavel-remote-join";
    public const string Scope = "action-deck";

    /// <summary>
    /// With a 5-minute lifetime and a 2-minute rotation threshold, a token is reused for about its
    /// first 3 minutes and replaced after that.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RotateWhenRemaining = TimeSpan.FromMinutes(2);

    private readonly byte[] _key;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Marks this as the constructor dependency injection should use, so the pepper comes from
    /// CloudSecurityOptions.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public RemoteBrowserOccupantJwtService(
        IOptions<CloudSecurityOptions> security,
        TimeProvider? clock = null)
        : this(security.Value.HashPepper, clock)
    {
    }

    /// <summary>
    /// A null clock falls back to system time, and a supplied TimeProvider lets expiry be driven by
    /// a controlled clock.
    /// </summary>
    public RemoteBrowserOccupantJwtService(string pepper, TimeProvider? clock = null)
    {
        _key = DeriveKey(pepper);
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// A null pepper is treated as an empty string. The result is always a 32-byte HMAC-SHA256
    /// output.
    /// </summary>
    public static byte[] DeriveKey(string? pepper) =>
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(pepper ?? ""), Encoding.UTF8.GetBytes("evlavel.rbs.occupant.jwt.v1"));

    public string Mint(RemoteBrowserOccupantJwtClaims claims, TimeSpan? ttl = null)
    {
        // iat and exp are truncated to whole Unix seconds.
        var now = _clock.GetUtcNow();
        var exp = now.Add(ttl ?? Lifetime);
        // The occupant ID is written both as sub and as occupantId; Validate prefers occupantId
        // and falls back to sub. A new jti makes two mints with identical claims produce different
        // tokens.
        var payload = new Dictionary<string, object?>
        {
            ["iss"] = Issuer,
            ["aud"] = Audience,
            ["sub"] = claims.OccupantId,
            ["occupantId"] = claims.OccupantId,
            ["slotId"] = claims.SlotId,
            ["inviteId"] = claims.InviteId,
            ["serverKeyId"] = claims.ServerKeyId,
            ["allowedDeckIds"] = claims.AllowedDeckIds,
            ["allowedSourceIds"] = claims.AllowedSourceIds,
            ["viewOnly"] = claims.ViewOnly,
            ["scope"] = Scope,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = exp.ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString("N"),
        };

        // The header is serialized without the shared options, so its bytes are the same for every
        // token.
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["alg"] = "HS256",
            ["typ"] = "JWT",
        }));
        // The payload is a dictionary, so its keys are written exactly as spelled above and are
        // not affected by the camel-case naming policy.
        var body = Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload, Json));
        var signingInput = $"{header}.{body}";
        using var mac = new HMACSHA256(_key);
        // A 32-byte HMAC encodes to 43 base64url characters.
        var sig = Base64Url(mac.ComputeHash(Encoding.UTF8.GetBytes(signingInput)));
        return $"{signingInput}.{sig}";
    }

    /// <summary>
    /// Validates signature + standard claims. Returns <c>null</c> on any failure (bad sig,
    /// expired, wrong issuer/audience/scope, malformed).
    /// </summary>
    public RemoteBrowserOccupantJwtClaims? Validate(string? token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            // Exactly two dots are required; "a.b" or "a.b.c.d" is rejected before any hashing.
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            // The MAC is recomputed over the first two segments exactly as received, so
            // re-encoding either segment breaks the match.
            var signingInput = $"{parts[0]}.{parts[1]}";
            using var mac = new HMACSHA256(_key);
            var expected = mac.ComputeHash(Encoding.UTF8.GetBytes(signingInput));
            var actual = Base64UrlDecode(parts[2]);
            // FixedTimeEquals returns false when the lengths differ, so a truncated signature is
            // rejected as well.
            if (actual is null || !CryptographicOperations.FixedTimeEquals(expected, actual))
            {
                return null;
            }

            var payloadJson = Base64UrlDecode(parts[1]);
            if (payloadJson is null)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadJson));
            var root = doc.RootElement;
            if (root.TryGetProperty("iss", out var iss) && iss.GetString() != Issuer)
            {
                return null;
            }

            if (root.TryGetProperty("aud", out var aud) && aud.GetString() != Audience)
            {
                return null;
            }

            if (root.TryGetProperty("scope", out var scope) && scope.GetString() != Scope)
            {
                return null;
            }

            // A missing exp reads as 0 and is always expired. Because the comparison is `>`, a
            // token is still accepted during the second equal to exp.
            var exp = root.TryGetProperty("exp", out var expEl) ? expEl.GetInt64() : 0;
            if (_clock.GetUtcNow().ToUnixTimeSeconds() > exp)
            {
                return null;
            }

            var occupantId = ReadString(root, "occupantId") ?? ReadString(root, "sub");
            var slotId = ReadString(root, "slotId");
            var inviteId = ReadString(root, "inviteId");
            var serverKeyId = ReadString(root, "serverKeyId");
            // All four identifiers must be present and non-blank. A token lacking any of them
            // yields null even with a valid signature.
            if (string.IsNullOrWhiteSpace(occupantId)
                || string.IsNullOrWhiteSpace(slotId)
                || string.IsNullOrWhiteSpace(inviteId)
                || string.IsNullOrWhiteSpace(serverKeyId))
            {
                return null;
            }

            return new RemoteBrowserOccupantJwtClaims
            {
                OccupantId = occupantId,
                SlotId = slotId,
                InviteId = inviteId,
                ServerKeyId = serverKeyId,
                AllowedDeckIds = ReadStringArray(root, "allowedDeckIds"),
                AllowedSourceIds = ReadStringArray(root, "allowedSourceIds"),
                ViewOnly = root.TryGetProperty("viewOnly", out var vo) && vo.ValueKind == JsonValueKind.True,
                ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(exp),
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Example: a token minted at 12:00:00 expires at 12:05:00. At 12:03:00 the remaining 2 minutes
    /// equal the threshold, so the method returns true.
    /// </summary>
    public bool ShouldRotate(RemoteBrowserOccupantJwtClaims claims) =>
        claims.ExpiresAt - _clock.GetUtcNow() <= RotateWhenRemaining;

    /// <summary>
    /// If <paramref name="existingToken"/> already carries <paramref name="desired"/>
    /// and is not near expiry, returns it unchanged. Otherwise mints a fresh token.
    /// </summary>
    public string MintOrRotate(RemoteBrowserOccupantJwtClaims desired, string? existingToken)
    {
        // A null, invalid or expired existing token makes Validate return null, which always leads
        // to a fresh Mint.
        var existing = Validate(existingToken);
        if (existing is not null
            && existing.Matches(desired)
            && AllowedSetsEqual(existing.AllowedDeckIds, desired.AllowedDeckIds)
            && AllowedSetsEqual(existing.AllowedSourceIds, desired.AllowedSourceIds)
            && !ShouldRotate(existing)
            && !string.IsNullOrWhiteSpace(existingToken))
        {
            return existingToken!;
        }

        return Mint(desired);
    }

    /// <summary>
    /// Compares two lists with ordinal matching and ignoring order, so ["d1","d2"] and ["d2","d1"]
    /// are equal. Lists of different lengths return false at once.
    /// </summary>
    public static bool AllowedSetsEqual(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        var set = new HashSet<string>(a, StringComparer.Ordinal);
        return b.All(set.Contains);
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) ? el.GetString() : null;

    /// <summary>
    /// A missing or non-array property gives an empty array. Null or blank elements are dropped, so
    /// the result can be shorter than the JSON array.
    /// </summary>
    private static string[] ReadStringArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return el.EnumerateArray()
            .Select(x => x.GetString())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!)
            .ToArray();
    }

    /// <summary>
    /// Standard base64 is turned into the URL-safe alphabet with the '=' padding removed.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Padding is restored from the length mod 4; for example, a 43-character signature gets one
    /// '='. A remainder of 1 cannot be valid, so FromBase64String throws and the method returns
    /// null.
    /// </summary>
    private static byte[]? Base64UrlDecode(string input)
    {
        try
        {
            var normalized = input.Replace('-', '+').Replace('_', '/');
            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += "==";
                    break;
                case 3:
                    normalized += "=";
                    break;
            }

            return Convert.FromBase64String(normalized);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Claims carried by a Remote Browser Slot occupant JWT.</summary>
public sealed class RemoteBrowserOccupantJwtClaims
{
    public string OccupantId { get; init; } = "";
    public string SlotId { get; init; } = "";
    public string InviteId { get; init; } = "";
    public string ServerKeyId { get; init; } = "";
    public string[] AllowedDeckIds { get; init; } = [];
    public string[] AllowedSourceIds { get; init; } = [];
    public bool ViewOnly { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// A blank ID is never allowed. Other IDs must match an entry exactly, with ordinal
    /// case-sensitive comparison.
    /// </summary>
    public bool AllowsDeck(string? deckId) =>
        !string.IsNullOrWhiteSpace(deckId) && AllowedDeckIds.Contains(deckId, StringComparer.Ordinal);

    public bool AllowsSource(string? sourceId) =>
        !string.IsNullOrWhiteSpace(sourceId) && AllowedSourceIds.Contains(sourceId, StringComparer.Ordinal);

    /// <summary>
    /// Compares identity and ViewOnly only. The allowed lists are compared separately in
    /// MintOrRotate, and ExpiresAt is ignored.
    /// </summary>
    public bool Matches(RemoteBrowserOccupantJwtClaims other) =>
        string.Equals(OccupantId, other.OccupantId, StringComparison.Ordinal)
        && string.Equals(SlotId, other.SlotId, StringComparison.Ordinal)
        && string.Equals(InviteId, other.InviteId, StringComparison.Ordinal)
        && string.Equals(ServerKeyId, other.ServerKeyId, StringComparison.Ordinal)
        && ViewOnly == other.ViewOnly;

    /// <summary>
    /// Checks only the invite, slot and server key, ignoring the occupant and ViewOnly.
    /// </summary>
    public bool MatchesInvite(string inviteId, string slotId, string serverKeyId) =>
        string.Equals(InviteId, inviteId, StringComparison.Ordinal)
        && string.Equals(SlotId, slotId, StringComparison.Ordinal)
        && string.Equals(ServerKeyId, serverKeyId, StringComparison.Ordinal);
}
