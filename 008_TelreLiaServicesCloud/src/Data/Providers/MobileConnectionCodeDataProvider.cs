/*
 * Looks up mobile connection codes by their hash. It reads the in-memory collection when one is
 * set and the MongoDB collection otherwise.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

public class MobileConnectionCodeDataProvider : BaseDataProvider<MobileConnectionCode>
{
    public MobileConnectionCodeDataProvider(IMongoDatabase database) : base(database) { }
    public MobileConnectionCodeDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        if (MongoCollection is null) return;
        // Runs only for the Mongo store. The unique index on CodeHash makes MongoDB reject a
        // second code with the same hash.
        await MongoCollection.Indexes.CreateOneAsync(
            new CreateIndexModel<MobileConnectionCode>(
                Builders<MobileConnectionCode>.IndexKeys.Ascending(x => x.CodeHash),
                new CreateIndexOptions { Unique = true }),
            cancellationToken: ct);
    }

    /// <summary>
    /// Matches on the hash alone, with no expiry filter, and returns null when no code has that
    /// hash.
    /// </summary>
    public async Task<MobileConnectionCode?> FindByCodeHashAsync(string codeHash, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<MobileConnectionCode>().FirstOrDefault(x => x.CodeHash == codeHash);
        return await MongoCollection!.Find(x => x.CodeHash == codeHash).FirstOrDefaultAsync(ct);
    }
}
