/*
 * Looks up server keys by key hash or by owner account, against the in-memory collection when one
 * is set and MongoDB otherwise. Hash lookups and FindByOwnerAccountIdAsync see only enabled keys.
 * ListByOwnerAccountIdAsync returns every key of the owner, newest first.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

public class ServerKeyDataProvider : BaseDataProvider<ServerKey>
{
    public ServerKeyDataProvider(IMongoDatabase database) : base(database) { }
    public ServerKeyDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        if (MongoCollection is null) return;
        // A unique index on KeyHash, built only for MongoDB.
        await MongoCollection.Indexes.CreateManyAsync(new[]
        {
            new CreateIndexModel<ServerKey>(
                Builders<ServerKey>.IndexKeys.Ascending(x => x.KeyHash),
                new CreateIndexOptions { Unique = true })
        }, ct);
    }

    /// <summary>
    /// A disabled key counts as absent, so a hash that matches a disabled key returns null.
    /// </summary>
    public async Task<ServerKey?> FindByKeyHashAsync(string keyHash, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<ServerKey>().FirstOrDefault(x => x.KeyHash == keyHash && x.Enabled);
        return await MongoCollection!.Find(x => x.KeyHash == keyHash && x.Enabled).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Returns the owner's enabled keys with no sort applied, or an empty list when there are none.
    /// </summary>
    public async Task<IReadOnlyList<ServerKey>> FindByOwnerAccountIdAsync(string accountId, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<ServerKey>().Where(x => x.Enabled && x.OwnerAccountId == accountId).ToList();
        return await MongoCollection!.Find(x => x.OwnerAccountId == accountId && x.Enabled).ToListAsync(ct);
    }

    /// <summary>
    /// Includes disabled keys and sorts by CreatedAt, newest first, in both stores. Keys created at
    /// 08:00 and 09:00 come back as 09:00 then 08:00, and an owner with no keys gets an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ServerKey>> ListByOwnerAccountIdAsync(string accountId, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<ServerKey>()
                .Where(x => x.OwnerAccountId == accountId)
                .OrderByDescending(x => x.CreatedAt)
                .ToList();
        return await MongoCollection!.Find(x => x.OwnerAccountId == accountId)
            .SortByDescending(x => x.CreatedAt)
            .ToListAsync(ct);
    }
}
