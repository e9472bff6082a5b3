/*
 * Looks up local users by email from an in-memory store or from MongoDB, and gives the Mongo
 * collection a unique ascending index on Email. The short overload delegates with enabledOnly set
 * to true. Both paths normalize the address the same way before matching.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

/// <summary>Local-fallback users. Email carries a unique index.</summary>
public class CloudLocalUserDataProvider : BaseDataProvider<CloudLocalUser>
{
    public CloudLocalUserDataProvider(IMongoDatabase database) : base(database) { }
    public CloudLocalUserDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // This is skipped in memory mode, where there is no Mongo collection.
        if (MongoCollection is null) return;
        var indexes = new[]
        {
            new CreateIndexModel<CloudLocalUser>(
                Builders<CloudLocalUser>.IndexKeys.Ascending(x => x.Email),
                new CreateIndexOptions { Unique = true }),
        };
        await MongoCollection.Indexes.CreateManyAsync(indexes, ct);
    }

    /// <summary>Finds an enabled user by email.</summary>
    public Task<CloudLocalUser?> FindByEmailAsync(string email, CancellationToken ct = default)
        => FindByEmailAsync(email, enabledOnly: true, ct);

    /// <summary>
    /// <paramref name="enabledOnly"/> = false also returns disabled users, which still own
    /// their address under the unique index.
    /// </summary>
    public async Task<CloudLocalUser?> FindByEmailAsync(string email, bool enabledOnly,
        CancellationToken ct = default)
    {
        var normalized = email.Trim().ToLowerInvariant();
        // The memory path applies the enabled check inside the same predicate. When enabledOnly is
        // false, the second clause is always true.
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<CloudLocalUser>()
                .FirstOrDefault(x => string.Equals(x.Email, normalized, StringComparison.OrdinalIgnoreCase)
                                  && (!enabledOnly || x.Enabled));
        if (enabledOnly)
            return await MongoCollection!.Find(x => x.Email == normalized && x.Enabled)
                .FirstOrDefaultAsync(ct);
        // Without the Enabled condition, this returns whichever user holds the address, enabled or
        // not.
        return await MongoCollection!.Find(x => x.Email == normalized).FirstOrDefaultAsync(ct);
    }
}
