/*
 * Finds remote browser occupant sessions by token hash. It reads the in-memory collection when one
 * is set and the MongoDB collection otherwise.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

public class RemoteBrowserOccupantSessionDataProvider : BaseDataProvider<RemoteBrowserOccupantSession>
{
    public RemoteBrowserOccupantSessionDataProvider(IMongoDatabase database) : base(database) { }
    public RemoteBrowserOccupantSessionDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        if (MongoCollection is null) return;
        // Only the Mongo store gets an index. It is unique on TokenHash, so two sessions cannot
        // share a hash there.
        await MongoCollection.Indexes.CreateOneAsync(
            new CreateIndexModel<RemoteBrowserOccupantSession>(
                Builders<RemoteBrowserOccupantSession>.IndexKeys.Ascending(x => x.TokenHash),
                new CreateIndexOptions { Unique = true }),
            cancellationToken: ct);
    }

    /// <summary>
    /// Matches on the hash alone and returns null when no session has it; otherwise it returns the
    /// first match from the chosen store.
    /// </summary>
    public async Task<RemoteBrowserOccupantSession?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<RemoteBrowserOccupantSession>().FirstOrDefault(x => x.TokenHash == tokenHash);
        return await MongoCollection!.Find(x => x.TokenHash == tokenHash).FirstOrDefaultAsync(ct);
    }
}
