/*
 * Decides whether an intercom invite may be previewed or joined, returning the first failing
 * reason as a user-facing message, or null when every check passes. Both validators run the same
 * revocation, expiry, use-limit and sign-in checks in the same order. The join check then adds the
 * name or password requirement for people who are not already occupants.
 */
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.RemoteBrowser;

namespace TelreLia.Services.Cloud.IntercomInvites;

public static class IntercomInviteRules
{
    /// <summary>
    /// Checks run in a fixed order, so an invite that is both revoked and expired reports only the
    /// revocation message. Expiry is strict: an invite whose ExpiresAt equals now still passes.
    /// </summary>
    public static string? ValidatePreview(
        IntercomInvite invite,
        DateTimeOffset now,
        string? email)
    {
        if (invite.Revoked)
            return "This invite is no longer valid.";
        if (invite.ExpiresAt is { } exp && exp < now)
            return "This invite has expired.";
        // With MaxUses 5 and UseCount 5 the invite is used up; a null MaxUses means no limit.
        if (invite.MaxUses is { } max && invite.UseCount >= max)
            return "This invite has no remaining uses.";
        if (IsSso(invite))
        {
            if (string.IsNullOrWhiteSpace(email))
                return "Sign in to join.";
            if (invite.AllowedEmails is { Length: > 0 }
                && !RemoteBrowserInviteRules.EmailAllowed(email, invite.AllowedEmails))
                return "This invite is restricted to specific accounts.";
        }

        return null;
    }

    public static string? ValidateJoin(
        IntercomInvite invite,
        DateTimeOffset now,
        string? email,
        string? displayName,
        string? password,
        bool alreadyOccupant)
    {
        if (invite.Revoked)
            return "This invite is no longer valid.";
        if (invite.ExpiresAt is { } exp && exp < now)
            return "This invite has expired.";
        // An occupant who is already in skips the use limit and the name and password checks, but
        // revocation, expiry and sign-in still apply.
        if (!alreadyOccupant && invite.MaxUses is { } max && invite.UseCount >= max)
            return "This invite has no remaining uses.";
        if (IsSso(invite))
        {
            if (string.IsNullOrWhiteSpace(email))
                return "Sign in to join.";
            if (invite.AllowedEmails is { Length: > 0 }
                && !RemoteBrowserInviteRules.EmailAllowed(email, invite.AllowedEmails))
                return "This invite is restricted to specific accounts.";
        }

        if (!alreadyOccupant && invite.AuthMode == "name" && string.IsNullOrWhiteSpace(displayName))
            return "Enter your name to join.";
        if (!alreadyOccupant && invite.AuthMode == "password")
        {
            if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(invite.PasswordHash))
                return "Password required.";
            if (!LocalPasswordHasher.Verify(password, invite.PasswordHash!))
                return "Incorrect password.";
        }

        return null;
    }

    /// <summary>
    /// AuthMode is matched case-insensitively here, but ValidateJoin compares it exactly against
    /// "name" and "password".
    /// </summary>
    public static bool IsSso(IntercomInvite invite)
        => invite.RequireAuth || string.Equals(invite.AuthMode, "sso", StringComparison.OrdinalIgnoreCase);
}
