/*
 * Registers the cloud data layer for dependency injection and picks, once per process, either
 * MongoDB or an in-memory store. MongoDatabaseHolder reads MongoOptions, and a connection string
 * of "memory" leaves its Database null. Each data provider is a singleton built by a factory. The
 * factory passes the Mongo database, or the shared MemoryCloudDatabase when it is null, to the
 * provider's constructor, so every provider uses the same backend. After the container is built,
 * EnsureCloudIndexesAsync asks each provider to create its Mongo indexes and does nothing in
 * memory mode.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using TelreLia.Services.Cloud.Accounts;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Providers;
using TelreLia.Services.Cloud.Security;

namespace TelreLia.Services.Cloud.Data;

public static class CloudDataServiceCollectionExtensions
{
    /// <summary>
    /// Every registration here is a singleton, so all consumers share one hasher, one protector,
    /// one memory database and one Mongo connection. A provider added to this list needs a matching
    /// line in EnsureCloudIndexesAsync to get its indexes.
    /// </summary>
    public static IServiceCollection AddCloudData(this IServiceCollection services)
    {
        services.AddSingleton<SecretHasher>();
        services.AddSingleton<SecretProtector>();
        services.AddSingleton<MemoryCloudDatabase>();
        services.AddSingleton<MongoDatabaseHolder>();
        services.AddSingleton<CloudAccountService>();
        services.AddSingleton<CloudProviderConfigService>();
        RegisterProvider<ServerKeyDataProvider>(services);
        RegisterProvider<WebhookMappingDataProvider>(services);
        RegisterProvider<MobileConnectionCodeDataProvider>(services);
        RegisterProvider<MobileSessionDataProvider>(services);
        RegisterProvider<ConnectedServerDataProvider>(services);
        RegisterProvider<CloudAccountDataProvider>(services);
        RegisterProvider<CloudIdentityDataProvider>(services);
        RegisterProvider<CloudLocalUserDataProvider>(services);
        RegisterProvider<CloudMcpApiKeyDataProvider>(services);
        RegisterProvider<CloudProviderConfigDataProvider>(services);
        RegisterProvider<CloudAuditLogDataProvider>(services);
        RegisterProvider<LocalOAuthAccessTokenDataProvider>(services);
        RegisterProvider<LocalOAuthAuthorizationCodeDataProvider>(services);
        RegisterProvider<LocalAuthChallengeDataProvider>(services);
        RegisterProvider<RemoteBrowserInviteDataProvider>(services);
        RegisterProvider<RemoteBrowserOccupantSessionDataProvider>(services);
        RegisterProvider<IntercomInviteDataProvider>(services);
        RegisterProvider<IntercomInviteOccupantSessionDataProvider>(services);
        return services;
    }

    /// <summary>
    /// T needs one public constructor taking an IMongoDatabase and one taking a
    /// MemoryCloudDatabase. Activator.CreateInstance picks the constructor that matches the
    /// argument it is given and throws MissingMethodException when none fits.
    /// </summary>
    private static void RegisterProvider<T>(IServiceCollection services) where T : class
    {
        // The factory runs only on the first resolution of T, so the backend choice stays fixed
        // for the container's lifetime.
        services.AddSingleton(sp =>
        {
            var holder = sp.GetRequiredService<MongoDatabaseHolder>();
            var memory = sp.GetRequiredService<MemoryCloudDatabase>();
            var db = holder.Database;
            // A null Database means memory mode. Both services are resolved here, but only one of
            // them is passed to the constructor.
            return db is null ? (T)Activator.CreateInstance(typeof(T), memory)! : (T)Activator.CreateInstance(typeof(T), db)!;
        });
    }

    /// <summary>
    /// Call this after the container is built. Providers are awaited one after another, so an
    /// exception in one skips the ones after it and reaches the caller.
    /// </summary>
    public static async Task EnsureCloudIndexesAsync(this IServiceProvider sp, CancellationToken ct = default)
    {
        var holder = sp.GetRequiredService<MongoDatabaseHolder>();
        // In memory mode there are no Mongo collections to index.
        if (holder.Database is null)
            return;
        await sp.GetRequiredService<ServerKeyDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<WebhookMappingDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<MobileConnectionCodeDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<MobileSessionDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<ConnectedServerDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<CloudAccountDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<CloudIdentityDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<CloudLocalUserDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<CloudMcpApiKeyDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<CloudProviderConfigDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<CloudAuditLogDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<LocalOAuthAccessTokenDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<LocalOAuthAuthorizationCodeDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<LocalAuthChallengeDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<RemoteBrowserInviteDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<RemoteBrowserOccupantSessionDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<IntercomInviteDataProvider>().EnsureIndexesAsync(ct);
        await sp.GetRequiredService<IntercomInviteOccupantSessionDataProvider>().EnsureIndexesAsync(ct);
    }
}

/// <summary>
/// Holds the process-wide IMongoDatabase, or null when the store is in memory.
/// </summary>
internal sealed class MongoDatabaseHolder
{
    public IMongoDatabase? Database { get; }

    public MongoDatabaseHolder(IOptions<MongoOptions> options)
    {
        var opt = options.Value;
        // The comparison ignores case, so "Memory" also selects the in-memory store, and no
        // MongoClient is created.
        if (string.Equals(opt.ConnectionString, "memory", StringComparison.OrdinalIgnoreCase))
            return;
        var client = new MongoClient(opt.ConnectionString);
        Database = client.GetDatabase(opt.Database);
    }
}
