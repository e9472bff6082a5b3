using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Accounts;

/// <summary>
/// Just-in-time provisioning + lookup of cloud accounts. The first successful login for an
/// (issuer, subject) pair creates an account row and then an identity row. An email that already
/// has an account row links the new identity to it rather than creating a second account.
/// </summary>
public sealed class CloudAccountService
{
    private readonly CloudAccountDataProvider _accounts;
    private readonly CloudIdentityDataProvider _identities;

    public CloudAccountService(CloudAccountDataProvider accounts, CloudIdentityDataProvider identities)
    {
        _accounts = accounts;
        _identities = identities;
    }

    /// <summary>
    /// Resolve the account bound to (issuer, subject), creating it on first sight. Display name
    /// falls back to the email when none is given.
    /// </summary>
    public async Task<CloudAccount> ResolveOrCreateAsync(
        string issuer, string subject, string? email, string? displayName = null, CancellationToken ct = default)
    {
        // A known (issuer, subject) pair skips all email handling, so a changed email on a later
        // login never moves the identity to another account.
        var existing = await _identities.FindByIssuerSubjectAsync(issuer, subject, ct);
        if (existing != null)
        {
            return await RequireAccountAsync(existing.AccountId, issuer, subject, ct);
        }

        var normalizedEmail = email!.Trim().ToLowerInvariant();
        var byEmail = await _accounts.FindByEmailAsync(normalizedEmail, ct);
        var accountEntity = byEmail ?? new CloudAccount
        {
            Email = normalizedEmail,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? normalizedEmail : displayName.Trim(),
        };
        if (byEmail == null)
        {
            try
            {
                await _accounts.InsertAsync(accountEntity, ct);
            }
            catch (Exception ex) when (IsDuplicate(ex))
            {
                // Concurrent requests for the same brand-new account both miss FindByEmailAsync;
                // the second insert is a duplicate. Treat it as "account already created" and
                // link the identity below to the existing row.
                byEmail = await _accounts.FindByEmailAsync(normalizedEmail, ct);
                accountEntity = byEmail ?? throw new InvalidOperationException($"Account for {normalizedEmail} missing after duplicate insert");
            }
        }

        try
        {
            // This runs only after the account row has been inserted or found by email, so a new
            // identity is never written before its account.
            await _identities.InsertAsync(new CloudIdentity { AccountId = accountEntity.Id, Issuer = issuer, Subject = subject }, ct);
        }
        catch (Exception ex) when (IsDuplicate(ex))
        {
            // Another request won the creation race for THIS (issuer,subject) pair — fetch and
            // continue so the call is idempotent even if its first request is retried.
            var ident = await _identities.FindByIssuerSubjectAsync(issuer, subject, ct);
            if (ident != null)
            {
                return await RequireAccountAsync(ident.AccountId, issuer, subject, ct);
            }
            // If no identity row appears after a duplicate, the original insert error is rethrown
            // unchanged.
            throw;
        }
        // This can be an existing account linked by email, not only a newly created one.
        return accountEntity;
    }

    private async Task<CloudAccount> RequireAccountAsync(string accountId, string issuer, string subject, CancellationToken ct) =>
        await _accounts.GetByIdAsync(accountId, ct)
        ?? throw new InvalidOperationException($"Identity {issuer}|{subject} points at missing account {accountId}");

    /// <summary>
    /// Both insert catches use this filter, so changing it changes which failures turn into a
    /// re-read instead of propagating.
    /// </summary>
    private static bool IsDuplicate(Exception ex) =>
        ex is MongoWriteException w && w.WriteError?.Category == ServerErrorCategory.DuplicateKey
        || ex is InvalidOperationException;
}
