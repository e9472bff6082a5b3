/*
 * Finds mobile sessions by token hash. It uses the in-memory collection when one is set and
 * MongoDB otherwise, where a unique index keeps each hash to one document.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

public class MobileSessionDataProvider : BaseDataProvider<MobileSession>
{
    public MobileSessionDataProvider(IMongoDatabase database) : base(database) { }
    public MobileSessionDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        if (MongoCollection is null) return;
        // Skipped for the memory store. In MongoDB, the unique TokenHash index makes inserting a
        // second session with the same hash fail.
        await MongoCollection.Indexes.CreateOneAsync(
            new CreateIndexModel<MobileSession>(
                Builders<MobileSession>.IndexKeys.Ascending(x => x.TokenHash),
                new CreateIndexOptions { Unique = true }),
            cancellationToken: ct);
    }

    /// <summary>
    /// Returns the first session whose hash matches, or null. No expiry or state field is checked.
    /// </summary>
    public async Task<MobileSession?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<MobileSession>().FirstOrDefault(x => x.TokenHash == tokenHash);
        return await MongoCollection!.Find(x => x.TokenHash == tokenHash).FirstOrDefaultAsync(ct);
    }
}
