/*
 * Stores remote browser invites and finds them in two ways: by token hash, or as the newest
 * default, non-revoked invite for a pair of server key and slot. Each query reads the in-memory
 * collection when one is set and MongoDB otherwise; FindDefaultAsync goes through the base
 * FindAsync.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

public class RemoteBrowserInviteDataProvider : BaseDataProvider<RemoteBrowserInvite>
{
    public RemoteBrowserInviteDataProvider(IMongoDatabase database) : base(database) { }
    public RemoteBrowserInviteDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        if (MongoCollection is null) return;
        await MongoCollection.Indexes.CreateOneAsync(
            new CreateIndexModel<RemoteBrowserInvite>(
                Builders<RemoteBrowserInvite>.IndexKeys.Ascending(x => x.TokenHash),
                new CreateIndexOptions { Unique = true }),
            cancellationToken: ct);
        // This compound index matches the filter in FindDefaultAsync on ServerKeyId, SlotId and
        // IsDefault. It is not unique, so one slot may hold several default invites.
        await MongoCollection.Indexes.CreateOneAsync(
            new CreateIndexModel<RemoteBrowserInvite>(
                Builders<RemoteBrowserInvite>.IndexKeys
                    .Ascending(x => x.ServerKeyId)
                    .Ascending(x => x.SlotId)
                    .Ascending(x => x.IsDefault)),
            cancellationToken: ct);
    }

    public async Task<RemoteBrowserInvite?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<RemoteBrowserInvite>().FirstOrDefault(x => x.TokenHash == tokenHash);
        return await MongoCollection!.Find(x => x.TokenHash == tokenHash).FirstOrDefaultAsync(ct);
    }

    public async Task<RemoteBrowserInvite?> FindDefaultAsync(string serverKeyId, string slotId, CancellationToken ct = default)
    {
        var matches = await FindAsync(x => x.ServerKeyId == serverKeyId && x.SlotId == slotId && x.IsDefault && !x.Revoked, ct);
        // Several invites can match, so the latest CreatedAt wins, and this sort runs after the
        // results are fetched. With invites created at 09:00 and 10:00, the 10:00 one is returned;
        // with no match, the result is null.
        return matches.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
    }
}
