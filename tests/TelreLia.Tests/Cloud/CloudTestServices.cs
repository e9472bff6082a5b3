/*
 * Builds the cloud service graph as a host would, from an in-memory configuration that selects the
 * memory data store. It also adds two seeding helpers that the tunnel and mobile tests share.
 * SetOnlineElsewhereAsync writes a presence row with a current heartbeat that belongs to
 * node-other rather than NodeId. Providers and the tunnel hub built from AddTo share the same
 * pepper, so a hash made by one hasher matches a lookup made through another.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TelreLia.Services.Cloud;
using TelreLia.Services.Cloud.Data;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;

namespace TelreLia.Tests.Cloud;

/// <summary>
/// The cloud services as a host wires them, in memory mode (Mongo:ConnectionString=memory).
/// </summary>
internal static class CloudTestServices
{
    public const string NodeId = "node-test";

    /// <summary>
    /// Takes a caller's collection so the tunnel hub can add the same registrations to its web host
    /// builder.
    /// </summary>
    public static void AddTo(IServiceCollection services)
    {
        // The fixed pepper makes SecretHasher output repeatable across every provider built here,
        // and server key lookups by hash depend on that.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Mongo:ConnectionString"] = "memory",
                ["CloudNode:NodeId"] = NodeId,
                ["CloudNode:PublicBaseUrl"] = "https://cloud.example/",
                ["CloudSecurity:HashPepper"] = "test-pepper",
            })
            .Build();
        services.AddLogging();
        services.Configure<MongoOptions>(config.GetSection(MongoOptions.SectionName));
        services.Configure<CloudNodeOptions>(config.GetSection(CloudNodeOptions.SectionName));
        services.Configure<CloudSecurityOptions>(config.GetSection(CloudSecurityOptions.SectionName));
        // Called after the option sections are bound, so the registered services read the
        // in-memory values above.
        services.AddEvlaVelCloudServices();
    }

    /// <summary>
    /// The caller owns the returned provider and disposes it, as the tests do with using.
    /// </summary>
    public static ServiceProvider Create()
    {
        var services = new ServiceCollection();
        AddTo(services);
        return services.BuildServiceProvider();
    }

    /// <summary>Stores an enabled server key and returns it with its plaintext.</summary>
    public static async Task<(ServerKey Key, string Plaintext)> AddServerKeyAsync(IServiceProvider sp, string owner = "acct-1")
    {
        // Only the hash is stored. The plaintext goes back to the test so it can be presented as a
        // bearer key.
        var hasher = sp.GetRequiredService<SecretHasher>();
        var plaintext = hasher.CreateServerKeyPlaintext();
        var key = new ServerKey { KeyHash = hasher.Hash(plaintext), OwnerAccountId = owner };
        await sp.GetRequiredService<ServerKeyDataProvider>().InsertAsync(key);
        return (key, plaintext);
    }

    /// <summary>Marks a server as online through a fresh presence row owned by another node.</summary>
    public static Task SetOnlineElsewhereAsync(IServiceProvider sp, string serverKeyId) =>
        sp.GetRequiredService<ConnectedServerDataProvider>().UpsertAsync(new ConnectedServer
        {
            Id = serverKeyId,
            ServerKeyId = serverKeyId,
            NodeId = "node-other",
            InternalBaseUrl = "http://127.0.0.1:1",
            LastHeartbeat = DateTimeOffset.UtcNow,
        });
}
