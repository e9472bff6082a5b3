/*
 * Tests three cloud services, each test on its own provider from CloudTestServices.Create: account
 * resolution, which links identities from different issuers through a normalised email; cursor
 * paging of the audit log, with filtering by account and kind; and provider configuration, whose
 * reads are cached until InvalidateCache is called.
 */
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Services.Cloud.Accounts;
using TelreLia.Services.Cloud.Audit;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;

namespace TelreLia.Tests.Cloud;

public sealed class CloudAccountAndAuditTests
{
    [Fact]
    public async Task ResolveOrCreate_OneAccountPerEmailAcrossIdentities()
    {
        using var sp = CloudTestServices.Create();
        var accounts = sp.GetRequiredService<CloudAccountService>();

        var first = await accounts.ResolveOrCreateAsync("https://idp-a/", "sub-1", " Ann@Example.COM ");
        Assert.Equal("ann@example.com", first.Email);
        Assert.Equal("ann@example.com", first.DisplayName);
        // The same issuer and subject resolve to the same account even when no email is passed.
        Assert.Equal(first.Id, (await accounts.ResolveOrCreateAsync("https://idp-a/", "sub-1", null)).Id);
        // A new issuer and subject with an already-known email join the existing account rather
        // than creating one.
        Assert.Equal(first.Id, (await accounts.ResolveOrCreateAsync("https://idp-b/", "other", "ann@example.com", "Ann")).Id);
        Assert.NotEqual(first.Id, (await accounts.ResolveOrCreateAsync("https://idp-b/", "sub-2", "bob@example.com")).Id);
        // The first account now owns two identities: idp-a/sub-1 and idp-b/other.
        Assert.Equal(2, (await sp.GetRequiredService<CloudIdentityDataProvider>().FindAsync(i => i.AccountId == first.Id)).Count);
    }

    [Fact]
    public async Task AuditQuery_PagesNewestFirstWithoutGapsOrRepeats()
    {
        using var sp = CloudTestServices.Create();
        var audit = sp.GetRequiredService<CloudAuditService>();
        var at = DateTimeOffset.UtcNow;
        // Two rows share a timestamp, so the id decides their order across the page break.
        foreach (var (id, age) in new[] { ("a", 0), ("b", 1), ("c", 1), ("d", 2), ("e", 3) })
            await audit.WriteAsync(new CloudAuditLog { Id = id, Kind = CloudAuditKinds.Webhook, AccountId = "acct", CreatedAt = at.AddMinutes(-age) });
        // These two rows differ in kind or account, so the "acct"/"webhook" query below must leave
        // them out.
        await audit.WriteAsync(new CloudAuditLog { Kind = CloudAuditKinds.Mcp, AccountId = "acct", CreatedAt = at });
        await audit.WriteAsync(new CloudAuditLog { Kind = CloudAuditKinds.Webhook, AccountId = "other", CreatedAt = at });

        var logs = sp.GetRequiredService<CloudAuditLogDataProvider>();
        var seen = new List<string>();
        string? cursor = null;
        var pages = 0;
        do
        {
            (var items, cursor) = await logs.QueryAsync("acct", "webhook", null, null, cursor, limit: 2);
            seen.AddRange(items.Select(x => x.Id));
            pages++;
        } while (cursor is not null);

        Assert.Equal(["a", "c", "b", "d", "e"], seen);
        Assert.Equal(3, pages);
        // An unparseable cursor still returns results from the start instead of failing.
        var mcp = Assert.Single((await logs.QueryAsync("acct", "mcp", null, null, "not-a-cursor")).Items);
        // The expiry is derived as creation time plus the provider's retention span.
        Assert.Equal(mcp.CreatedAt + CloudAuditLogDataProvider.Retention, mcp.ExpiresAt);
    }

    [Fact]
    public async Task ProviderConfig_TruthySettingsAndCacheInvalidation()
    {
        using var sp = CloudTestServices.Create();
        var store = sp.GetRequiredService<CloudProviderConfigDataProvider>();
        var config = sp.GetRequiredService<CloudProviderConfigService>();
        // The provider name " Google " is matched later as "GOOGLE" and "google", and " Yes " with
        // spaces counts as enabled.
        await store.UpsertProviderAsync(" Google ", new() { ["Enabled"] = " Yes ", ["ClientId"] = "g-client" });
        await store.UpsertProviderAsync("apple", new() { ["Enabled"] = "on" });
        await store.UpsertProviderAsync("localoauth", new() { ["Enabled"] = "false" });

        Assert.True(await config.IsProviderEnabledAsync("GOOGLE"));
        var login = await config.GetConsoleLoginProvidersAsync(localOAuthAsEnabled: true);
        Assert.True(login.GoogleEnabled);
        Assert.Equal("g-client", login.GoogleClientId);
        Assert.False(login.AppleEnabled);
        // The stored "false" for localoauth is expected to win over localOAuthAsEnabled: true.
        Assert.False(login.LocalEnabled);

        await store.SetSettingAsync("google", "Enabled", "0");
        // A write made straight to the store is not seen while the cached value is held.
        Assert.True(await config.IsProviderEnabledAsync("google"));
        config.InvalidateCache();
        Assert.False(await config.IsProviderEnabledAsync("google"));
        // Changing "Enabled" leaves the provider's other settings intact.
        Assert.Equal("g-client", await config.GetSettingAsync("google", "ClientId"));
    }
}
