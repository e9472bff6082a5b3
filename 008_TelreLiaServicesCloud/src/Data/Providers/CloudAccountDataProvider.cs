/*
 * Finds accounts by email in either an in-memory store or a MongoDB collection, and gives the
 * Mongo collection a unique ascending index on Email. The lookup normalizes the input first. The
 * memory path then compares case-insensitively, while the Mongo path matches the normalized value
 * exactly.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

/// <summary>Account kernel: UUID + verified email. Email carries a unique index (hard invariant).</summary>
public class CloudAccountDataProvider : BaseDataProvider<CloudAccount>
{
    public CloudAccountDataProvider(IMongoDatabase database) : base(database) { }
    public CloudAccountDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // Memory mode has no Mongo collection to index, so this returns without doing anything.
        if (MongoCollection is null) return;
        var indexes = new[]
        {
            new CreateIndexModel<CloudAccount>(
                Builders<CloudAccount>.IndexKeys.Ascending(x => x.Email),
                new CreateIndexOptions { Unique = true }),
        };
        await MongoCollection.Indexes.CreateManyAsync(indexes, ct);
    }

    public async Task<CloudAccount?> FindByEmailAsync(string email, CancellationToken ct = default)
    {
        var normalized = email.Trim().ToLowerInvariant();
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<CloudAccount>()
                .FirstOrDefault(x => string.Equals(x.Email, normalized, StringComparison.OrdinalIgnoreCase));
        return await MongoCollection!.Find(x => x.Email == normalized).FirstOrDefaultAsync(ct);
    }
}
