/*
 * Manages shareable invite links for remote browser slots and the occupant sessions opened through
 * them. MintAsync creates a random token and stores only its hash and an 8-character prefix, then
 * returns the raw token inside a join URL built from PublicBaseUrl. ResolveAsync hashes a
 * presented token to find the invite, RemoteBrowserInviteRules.Validate decides whether it may be
 * used, and RecordUseAsync counts a use. IssueOccupantSessionAsync stores a hashed session token
 * with a 12-hour expiry, and ValidateOccupantSessionAsync finds it again by hash. The Remember
 * methods persist the deck and source lists granted to a session.
 */
using System.Security.Cryptography;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using Microsoft.Extensions.Options;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Services.Cloud.RemoteBrowser;


public static class RemoteBrowserInviteRules
{
    /// <summary>
    /// Returns a user-facing refusal message, or null when joining is allowed. The checks run in a
    /// fixed order, so an invite that is both revoked and expired reports "no longer valid". For
    /// example, with MaxUses 3 and UseCount 3, a new joiner is refused, but a caller passing
    /// alreadyOccupant = true skips only that use-count check.
    /// </summary>
    public static string? Validate(RemoteBrowserInvite invite, DateTimeOffset now, string? email, bool alreadyOccupant)
    {
        if (invite.Revoked)
        {
            return "This invite is no longer valid.";
        }

        // The comparison is strict, so at exactly ExpiresAt the invite still passes; a null
        // ExpiresAt never expires.
        if (invite.ExpiresAt is { } exp && exp < now)
        {
            return "This invite has expired.";
        }

        if (!alreadyOccupant && invite.MaxUses is { } max && invite.UseCount >= max)
        {
            return "This invite has no remaining uses.";
        }

        // Email is looked at only when RequireAuth is set. An empty or null AllowedEmails list
        // admits any signed-in email.
        if (invite.RequireAuth)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return "Sign in to join this slot.";
            }

            if (invite.AllowedEmails is { Length: > 0 } && !EmailAllowed(email, invite.AllowedEmails))
            {
                return "This invite is restricted to specific accounts.";
            }
        }

        return null;
    }

    public static bool EmailAllowed(string email, IReadOnlyList<string> allowed)
    {
        var normalized = email.Trim();
        foreach (var raw in allowed)
        {
            var rule = raw.Trim();
            // Blank entries are skipped. A list of only blanks therefore rejects every email,
            // because Validate calls this whenever the list length is above zero.
            if (rule.Length == 0)
            {
                continue;
            }

            // A rule with a leading '@' is a plain suffix match. It never falls through to the
            // exact-match test below.
            if (rule.StartsWith('@'))
            {
                if (normalized.EndsWith(rule, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            // A rule with NO '@' at all is a DOMAIN rule (e.g. "example.com" → every address
            // @ that domain): true when the email ends with "@domain". NO domain rule contains
            // '@', so this can't double as an exact-match check; the exact address is matched
            // by the final `string.Equals` below.
            if (!rule.Contains('@', StringComparison.Ordinal) &&
                normalized.EndsWith("@" + rule, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(normalized, rule, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Holds no per-request state. Every persistent change goes through the two data providers.
/// </summary>
public sealed class RemoteBrowserInviteService
{
    /// <summary>
    /// Lifetime of a durable occupant session, counted from the moment IssueOccupantSessionAsync
    /// runs.
    /// </summary>
    public static readonly TimeSpan OccupantSessionTtl = TimeSpan.FromHours(12);

    private readonly RemoteBrowserInviteDataProvider _invites;
    private readonly RemoteBrowserOccupantSessionDataProvider _sessions;
    private readonly SecretHasher _hasher;
    private readonly CloudNodeOptions _node;

    public RemoteBrowserInviteService(
        RemoteBrowserInviteDataProvider invites,
        RemoteBrowserOccupantSessionDataProvider sessions,
        SecretHasher hasher,
        IOptions<CloudNodeOptions> node)
    {
        _invites = invites;
        _sessions = sessions;
        _hasher = hasher;
        _node = node.Value;
    }

    /// <summary>
    /// Trailing slashes are trimmed so BuildJoinUrl never produces "//join". A fixed fallback is
    /// used when the option is unset or blank.
    /// </summary>
    public string PublicBaseUrl => string.IsNullOrWhiteSpace(_node.PublicBaseUrl)
        ? "https://sscloud.example"
        : _node.PublicBaseUrl.TrimEnd('/');

    public string BuildJoinUrl(string token) => $"{PublicBaseUrl}/join/{token}";

    public async Task<MintRemoteBrowserInviteResponse> MintAsync(
        string serverKeyId,
        MintRemoteBrowserInviteRequest req,
        CancellationToken ct = default)
    {
        // A missing slot is reported in the response's Error field rather than thrown.
        if (string.IsNullOrWhiteSpace(req.SlotId))
        {
            return new MintRemoteBrowserInviteResponse { Error = "slotId is required" };
        }

        // Keeps at most one active default invite per server key and slot. Earlier defaults are
        // revoked one by one before the new one is inserted.
        if (req.IsDefault)
        {
            var activeDefaults = await _invites.FindAsync(
                x => x.ServerKeyId == serverKeyId && x.SlotId == req.SlotId && x.IsDefault && !x.Revoked,
                ct);
            foreach (var existing in activeDefaults)
            {
                existing.Revoked = true;
                await _invites.ReplaceAsync(existing, ct);
            }
        }

        // 32 random bytes become 64 lowercase hex characters. The raw token leaves this method
        // only inside the returned URL and is never stored.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // Default invites drop MaxUses and ExpiresAt, so they are unlimited and never expire. A
        // null AllowedEmails is stored as an empty array. The prefix is always the first 8 of the
        // 64 characters.
        var entity = new RemoteBrowserInvite
        {
            TokenHash = _hasher.Hash(token),
            TokenPrefix = token.Length >= 8 ? token[..8] : token,
            ServerKeyId = serverKeyId,
            SlotId = req.SlotId.Trim(),
            SlotName = string.IsNullOrWhiteSpace(req.SlotName) ? "Remote Slot" : req.SlotName.Trim(),
            IsDefault = req.IsDefault,
            RequireAuth = req.RequireAuth,
            AllowedEmails = req.AllowedEmails ?? [],
            MaxUses = req.IsDefault ? null : req.MaxUses,
            ExpiresAt = req.IsDefault ? null : req.ExpiresAt,
            AllowAudio = req.AllowAudio,
            AllowVideo = req.AllowVideo,
            AllowScreenShare = req.AllowScreenShare,
            ViewOnly = req.ViewOnly,
        };
        await _invites.InsertAsync(entity, ct);

        return new MintRemoteBrowserInviteResponse
        {
            InviteId = entity.Id,
            Url = BuildJoinUrl(token),
            TokenPrefix = entity.TokenPrefix,
            ExpiresAt = entity.ExpiresAt,
        };
    }

    /// <summary>
    /// Revokes every non-revoked invite for the slot, including the default one, and returns how
    /// many were changed (0 when none).
    /// </summary>
    public async Task<int> RevokeForSlotAsync(string serverKeyId, string slotId, CancellationToken ct = default)
    {
        var active = await _invites.FindAsync(
            x => x.ServerKeyId == serverKeyId && x.SlotId == slotId && !x.Revoked,
            ct);
        var revoked = 0;
        foreach (var invite in active)
        {
            invite.Revoked = true;
            await _invites.ReplaceAsync(invite, ct);
            revoked++;
        }

        return revoked;
    }


    /// <summary>
    /// Returns the invite whatever its revoked, expiry or use state; those checks belong to
    /// RemoteBrowserInviteRules.Validate. The token is trimmed before hashing, so surrounding
    /// whitespace in a pasted link still resolves.
    /// </summary>
    public Task<RemoteBrowserInvite?> ResolveAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return Task.FromResult<RemoteBrowserInvite?>(null);
        }

        return _invites.FindByTokenHashAsync(_hasher.Hash(token.Trim()), ct);
    }

    public async Task RecordUseAsync(RemoteBrowserInvite invite, CancellationToken ct = default)
    {
        // The count is raised on the passed object and the whole invite is written back.
        invite.UseCount++;
        await _invites.ReplaceAsync(invite, ct);
    }

    /// <summary>
    /// Returns the stored session together with the raw token, which is the only copy the caller
    /// gets. OccupantId is a new GUID in 32-hex-digit "N" form.
    /// </summary>
    public async Task<(RemoteBrowserOccupantSession Session, string Token)> IssueOccupantSessionAsync(
        RemoteBrowserInvite invite,
        string email,
        string displayName,
        CancellationToken ct = default)
    {
        var token = _hasher.CreateSessionToken();
        var session = new RemoteBrowserOccupantSession
        {
            TokenHash = _hasher.Hash(token),
            InviteId = invite.Id,
            ServerKeyId = invite.ServerKeyId,
            SlotId = invite.SlotId,
            OccupantId = Guid.NewGuid().ToString("N"),
            Email = email,
            DisplayName = displayName,
            ExpiresAt = DateTimeOffset.UtcNow.Add(OccupantSessionTtl),
        };
        await _sessions.InsertAsync(session, ct);
        return (session, token);
    }

    public async Task<RemoteBrowserOccupantSession?> ValidateOccupantSessionAsync(
        string token,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var session = await _sessions.FindByTokenHashAsync(_hasher.Hash(token.Trim()), ct);
        // Unknown or expired sessions both give null. Expiry is strict, so a session is still
        // valid at exactly ExpiresAt.
        if (session is null || session.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return null;
        }

        return session;
    }

    public async Task RememberAllowedDecksAsync(
        RemoteBrowserOccupantSession session,
        string[] allowedDeckIds,
        CancellationToken ct = default)
    {
        // A null list becomes empty, and the full session document is replaced.
        session.AllowedDeckIds = allowedDeckIds ?? [];
        await _sessions.ReplaceAsync(session, ct);
    }


    public async Task RememberAllowedSourcesAsync(
        RemoteBrowserOccupantSession session,
        string[] allowedSourceIds,
        CancellationToken ct = default)
    {
        // Same rules as RememberAllowedDecksAsync, applied to the source list.
        session.AllowedSourceIds = allowedSourceIds ?? [];
        await _sessions.ReplaceAsync(session, ct);
    }

}
