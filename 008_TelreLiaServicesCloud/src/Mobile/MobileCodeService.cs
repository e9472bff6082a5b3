/*
 * Issues short-lived one-time connection codes for a tunneled server and trades a valid code for a
 * mobile session token, storing only hashes of codes and tokens. Minting and redeeming both
 * require the target server to be online through the tunnel router. Failed redeems are counted in
 * memory per four-character code prefix and per client IP, within a window of CodeTtl measured
 * from the first failure. A successful redeem clears both counters. Session checks go through
 * IsUsable, which treats a missing expiry as never expiring.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.Security;
using TelreLia.Services.Cloud.Tunnel;
using Microsoft.Extensions.Options;

namespace TelreLia.Services.Cloud.Mobile;

public sealed class MobileCodeService
{
    public static readonly TimeSpan CodeTtl = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan LegacySessionTtl = TimeSpan.FromHours(24);

    /// <summary>
    /// Redeem attempts are refused once a prefix reaches 10 failures or an IP reaches 30, until
    /// that counter's window resets.
    /// </summary>
    public const int MaxRedeemFailuresPerPrefix = 10;
    public const int MaxRedeemFailuresPerIp = 30;

    private readonly MobileConnectionCodeDataProvider _codes;
    private readonly MobileSessionDataProvider _sessions;
    private readonly SecretHasher _hasher;
    private readonly ITunnelRouter _router;
    private readonly CloudNodeOptions _node;
    private readonly ConcurrentDictionary<string, int> _failuresByPrefix = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _failuresByIp = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys are "p:" or "i:" plus the prefix or IP, so one dictionary holds window starts for both
    /// counters without collisions.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _failureWindowStart = new(StringComparer.Ordinal);

    public MobileCodeService(
        MobileConnectionCodeDataProvider codes,
        MobileSessionDataProvider sessions,
        SecretHasher hasher,
        ITunnelRouter router,
        IOptions<CloudNodeOptions> node)
    {
        _codes = codes;
        _sessions = sessions;
        _hasher = hasher;
        _router = router;
        _node = node.Value;
    }

    public async Task<(string Code, MobileConnectionCode Entity)?> MintAsync(
        string serverKeyId, string? displayName = null, string[]? scopes = null, CancellationToken ct = default)
    {
        if (!await _router.IsOnlineAsync(serverKeyId, ct))
            return null;

        // The grouped display form is returned to the caller, but the normalized form is what gets
        // hashed, so redeem must normalize the same way to find the record.
        var code = CrockfordBase32.GenerateGroupedCode(8);
        var normalized = CrockfordBase32.Normalize(code);
        var entity = new MobileConnectionCode
        {
            CodeHash = _hasher.Hash(normalized),
            CodePrefix = normalized.Length >= 4 ? normalized[..4] : normalized,
            ServerKeyId = serverKeyId,
            DisplayName = displayName,
            Scopes = scopes is { Length: > 0 } ? scopes : ["decks", "intercom", "mobile-settings", "webrtc"],
            ExpiresAt = DateTimeOffset.UtcNow.Add(CodeTtl),
        };
        await _codes.InsertAsync(entity, ct);
        return (code, entity);
    }

    public async Task<(MobileSession Session, string Token)?> RedeemAsync(
        string code, string? clientIp, string? deviceInfo, CancellationToken ct = default)
    {
        var normalized = CrockfordBase32.Normalize(code);
        var prefix = normalized.Length >= 4 ? normalized[..4] : normalized;
        // The limit is checked before any lookup, so a limited prefix or IP gets the exception
        // even for a correct code.
        if (IsRateLimited(prefix, clientIp))
            throw new MobileRateLimitedException();

        var entity = await _codes.FindByCodeHashAsync(_hasher.Hash(normalized), ct);
        if (entity is null || entity.Redeemed || entity.ExpiresAt < DateTimeOffset.UtcNow)
        {
            RecordFailure(prefix, clientIp);
            return null;
        }

        if (!await _router.IsOnlineAsync(entity.ServerKeyId, ct))
        {
            RecordFailure(prefix, clientIp);
            return null;
        }

        // The code is marked redeemed and saved before the session is created, so a second redeem
        // of the same code returns null even if session insertion later throws.
        entity.Redeemed = true;
        entity.RedeemedAt = DateTimeOffset.UtcNow;
        await _codes.ReplaceAsync(entity, ct);

        var token = _hasher.CreateSessionToken();
        var session = new MobileSession
        {
            TokenHash = _hasher.Hash(token),
            ServerKeyId = entity.ServerKeyId,
            Scopes = entity.Scopes,
            DisplayName = entity.DisplayName,
            DeviceInfo = deviceInfo,
            IssuedAt = DateTimeOffset.UtcNow,
            ExpiresAt = null,
            Revoked = false,
        };
        await _sessions.InsertAsync(session, ct);
        ClearFailures(prefix, clientIp);
        return (session, token);
    }

    /// <summary>Returns the session if it is usable, otherwise null.</summary>
    public async Task<MobileSession?> ValidateSessionAsync(string token, CancellationToken ct = default)
    {
        var session = await _sessions.FindByTokenHashAsync(_hasher.Hash(token), ct);
        if (session is null || !IsUsable(session, DateTimeOffset.UtcNow))
            return null;
        return session;
    }

    public static bool IsUsable(MobileSession session, DateTimeOffset now)
    {
        if (session.Revoked) return false;
        // Revoked always wins; a session with no expiry, or one expiring now or later, is usable.
        if (session.ExpiresAt is not { } expires || expires >= now) return true;
        // An already-expired session stays usable if its expiry is no earlier than five minutes
        // before the 24-hour legacy lifetime. Issued at 00:00 with ExpiresAt 23:56 it is still
        // usable; with ExpiresAt 23:50 it is not.
        return expires >= session.IssuedAt.Add(LegacySessionTtl) - TimeSpan.FromMinutes(5);
    }

    public async Task<bool> RevokeSessionAsync(string id, CancellationToken ct = default)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session is null) return false;
        session.Revoked = true;
        // Moving ExpiresAt into the past also makes the record read as expired, though the Revoked
        // flag alone already makes IsUsable false.
        session.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        await _sessions.ReplaceAsync(session, ct);
        return true;
    }

    public string BuildDeepLink(string code)
    {
        // A missing public base URL falls back to a fixed placeholder host; the code and base URL
        // are both escaped as query values.
        var baseUrl = (_node.PublicBaseUrl ?? "https://cloud.example").TrimEnd('/');
        return "evlavel://cloud?c=" + Uri.EscapeDataString(code) + "&u=" + Uri.EscapeDataString(baseUrl);
    }

    public string PublicBaseUrl => _node.PublicBaseUrl;

    private bool IsRateLimited(string prefix, string? ip)
    {
        ResetIfExpired(_failuresByPrefix, prefix, "p:");
        if (ip is not null) ResetIfExpired(_failuresByIp, ip, "i:");
        if (_failuresByPrefix.TryGetValue(prefix, out var n) && n >= MaxRedeemFailuresPerPrefix)
            return true;
        return ip is not null && _failuresByIp.TryGetValue(ip, out var m) && m >= MaxRedeemFailuresPerIp;
    }

    private void RecordFailure(string prefix, string? ip)
    {
        // TryAdd keeps the time of the first failure, so later failures do not extend the window.
        _failureWindowStart.TryAdd("p:" + prefix, DateTimeOffset.UtcNow);
        _failuresByPrefix.AddOrUpdate(prefix, 1, (_, n) => n + 1);
        if (ip is not null) _failureWindowStart.TryAdd("i:" + ip, DateTimeOffset.UtcNow);
        if (ip is not null) _failuresByIp.AddOrUpdate(ip, 1, (_, n) => n + 1);
    }

    private void ClearFailures(string prefix, string? ip)
    {
        _failuresByPrefix.TryRemove(prefix, out _);
        _failureWindowStart.TryRemove("p:" + prefix, out _);
        if (ip is not null) _failuresByIp.TryRemove(ip, out _);
        if (ip is not null) _failureWindowStart.TryRemove("i:" + ip, out _);
    }

    private void ResetIfExpired(ConcurrentDictionary<string, int> counts, string key, string tag)
    {
        // Once more than CodeTtl has passed since the first failure, the counter and its window
        // start are dropped together.
        if (_failureWindowStart.TryGetValue(tag + key, out var start) && DateTimeOffset.UtcNow - start > CodeTtl)
        {
            counts.TryRemove(key, out _);
            _failureWindowStart.TryRemove(tag + key, out _);
        }
    }
}

public sealed class MobileRateLimitedException : Exception
{
    public MobileRateLimitedException() : base("Too many failed redeem attempts") { }
}
