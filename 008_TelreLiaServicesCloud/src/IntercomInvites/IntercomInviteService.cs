/*
 * Creates guest intercom invites and the occupant sessions issued from them, and checks both
 * later. MintAsync validates a request, stores an invite keyed by the SecretHasher hash of a
 * random token, and returns the plaintext only inside the join URL. ResolveAsync finds an invite
 * from a presented token, RecordUseAsync counts a use, and IssueOccupantSessionAsync creates a
 * session whose plaintext token ValidateOccupantSessionAsync checks later. Both kinds of token are
 * stored only as hashes, so every lookup hashes the presented token after trimming it.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.Tunnel;

namespace TelreLia.Services.Cloud.IntercomInvites;

public sealed class IntercomInviteService
{
    /// <summary>
    /// Every occupant session expires 12 hours after it is issued, whatever the invite's own
    /// ExpiresAt is.
    /// </summary>
    public static readonly TimeSpan OccupantSessionTtl = TimeSpan.FromHours(12);

    private readonly IntercomInviteDataProvider _invites;
    private readonly IntercomInviteOccupantSessionDataProvider _sessions;
    private readonly SecretHasher _hasher;
    private readonly CloudNodeOptions _node;

    public IntercomInviteService(
        IntercomInviteDataProvider invites,
        IntercomInviteOccupantSessionDataProvider sessions,
        SecretHasher hasher,
        IOptions<CloudNodeOptions> node)
    {
        _invites = invites;
        _sessions = sessions;
        _hasher = hasher;
        _node = node.Value;
    }

    public string PublicBaseUrl =>
        !string.IsNullOrWhiteSpace(_node.PublicBaseUrl)
            ? _node.PublicBaseUrl.TrimEnd('/')
            : "https://sscloud.example";

    public string BuildJoinUrl(string token) => $"{PublicBaseUrl}/intercom/{token}";

    public async Task<MintIntercomInviteResponse> MintAsync(string serverKeyId, MintIntercomInviteRequest req, CancellationToken ct = default)
    {
        // Blank ids are dropped, the rest are trimmed, and duplicates are removed ignoring case,
        // keeping the first. For example, [" a ", "A", ""] becomes ["a"].
        var channels = (req.AllowedChannelIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (channels.Length == 0)
            return new MintIntercomInviteResponse { Error = "At least one channel is required" };

        // A missing mode means anonymous. The mode is trimmed and lowercased before it is matched
        // against the four accepted values.
        var mode = string.IsNullOrWhiteSpace(req.AuthMode) ? "anonymous" : req.AuthMode.Trim().ToLowerInvariant();
        if (mode is not ("anonymous" or "name" or "password" or "sso"))
            return new MintIntercomInviteResponse { Error = "Unknown auth mode" };
        if (mode == "password" && string.IsNullOrWhiteSpace(req.Password))
            return new MintIntercomInviteResponse { Error = "Password is required for password invites" };

        // 32 random bytes become 64 lowercase hex characters. Only their hash is stored, so this
        // plaintext exists only in the returned URL.
        var plaintext = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // RequireAuth is forced true for sso. PasswordHash is set only in password mode, where the
        // check above ensures a non-blank password.
        var entity = new IntercomInvite
        {
            TokenHash = _hasher.Hash(plaintext),
            TokenPrefix = plaintext.Length >= 8 ? plaintext[..8] : plaintext,
            ServerKeyId = serverKeyId,
            AuthMode = mode,
            RequireAuth = mode == "sso" || req.RequireAuth,
            AllowedEmails = req.AllowedEmails ?? Array.Empty<string>(),
            PasswordHash = mode == "password" ? LocalPasswordHasher.Hash(req.Password!) : null,
            AllowedChannelIds = channels,
            DefaultActionDecks = req.DefaultActionDecks ?? Array.Empty<string>(),
            OptionalActionDecks = req.OptionalActionDecks ?? Array.Empty<string>(),
            AllowTalk = req.AllowTalk,
            AllowVideo = req.AllowVideo,
            MaxUses = req.MaxUses,
            ExpiresAt = req.ExpiresAt
        };
        await _invites.InsertAsync(entity, ct);
        return new MintIntercomInviteResponse
        {
            InviteId = entity.Id,
            Url = BuildJoinUrl(plaintext),
            TokenPrefix = entity.TokenPrefix,
            ExpiresAt = entity.ExpiresAt,
            AuthMode = entity.AuthMode
        };
    }

    /// <summary>
    /// Returns 0 when the invite is missing, belongs to another server key or is already revoked,
    /// so a repeated call changes nothing. Otherwise it returns 1.
    /// </summary>
    public async Task<int> RevokeAsync(string serverKeyId, string inviteId, CancellationToken ct = default)
    {
        var row = await _invites.GetByIdAsync(inviteId, ct);
        if (row is null || row.ServerKeyId != serverKeyId || row.Revoked) return 0;
        row.Revoked = true;
        await _invites.ReplaceAsync(row, ct);
        return 1;
    }

    /// <summary>
    /// Returns the stored row as found. Revoked, ExpiresAt and MaxUses are not checked in this
    /// method.
    /// </summary>
    public Task<IntercomInvite?> ResolveAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return Task.FromResult<IntercomInvite?>(null);
        return _invites.FindByTokenHashAsync(_hasher.Hash(token.Trim()), ct);
    }

    /// <summary>
    /// Changes the passed instance in place, so the caller's object reflects the new count.
    /// </summary>
    public async Task RecordUseAsync(IntercomInvite invite, CancellationToken ct = default)
    {
        invite.UseCount++;
        await _invites.ReplaceAsync(invite, ct);
    }

    /// <summary>
    /// Returns the plaintext token, 64 hex characters, together with the stored session, which
    /// holds only its hash.
    /// </summary>
    public async Task<(IntercomInviteOccupantSession session, string token)> IssueOccupantSessionAsync(
        IntercomInvite invite,
        string? email,
        string? displayName,
        CancellationToken ct = default)
    {
        var token = _hasher.CreateSessionToken();
        // The occupant id is 32 hex characters, and GuestIdentity takes its first 8.
        var occupantId = Guid.NewGuid().ToString("N");
        // Allowed decks are the union of the invite's default and optional decks with duplicates
        // removed ignoring case. For example, ["x"] and ["X","y"] give ["x","y"].
        var session = new IntercomInviteOccupantSession
        {
            TokenHash = _hasher.Hash(token),
            InviteId = invite.Id,
            ServerKeyId = invite.ServerKeyId,
            OccupantId = occupantId,
            GuestIdentity = "guest:" + occupantId[..8],
            Email = email,
            DisplayName = displayName,
            ExpiresAt = DateTimeOffset.UtcNow.Add(OccupantSessionTtl),
            AllowedChannelIds = invite.AllowedChannelIds,
            AllowedDeckIds = invite.DefaultActionDecks.Concat(invite.OptionalActionDecks)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
        await _sessions.InsertAsync(session, ct);
        return (session, token);
    }

    public async Task<IntercomInviteOccupantSession?> ValidateOccupantSessionAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var hash = _hasher.Hash(token.Trim());
        var session = await _sessions.FindByTokenHashAsync(hash, ct);
        // A session whose ExpiresAt equals the current time still passes, because only a strictly
        // earlier expiry is rejected.
        if (session is null || session.ExpiresAt < DateTimeOffset.UtcNow) return null;
        return session;
    }
}
