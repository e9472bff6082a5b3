/*
 * Looks up intercom invite occupant sessions by token hash, either in the in-memory collection or
 * in MongoDB. In MongoDB a unique index on TokenHash ensures each hash maps to at most one
 * session.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers
{
    public class IntercomInviteOccupantSessionDataProvider : BaseDataProvider<IntercomInviteOccupantSession>
    {
        public IntercomInviteOccupantSessionDataProvider(IMongoDatabase database) : base(database) { }
        public IntercomInviteOccupantSessionDataProvider(MemoryCloudDatabase memory) : base(memory) { }

        public override async Task EnsureIndexesAsync(CancellationToken ct = default)
        {
            if (MongoCollection == null) return;
            await MongoCollection.Indexes.CreateOneAsync(
                new CreateIndexModel<IntercomInviteOccupantSession>(
                    Builders<IntercomInviteOccupantSession>.IndexKeys.Ascending(x => x.TokenHash),
                    new CreateIndexOptions { Unique = true }), cancellationToken: ct);
        }

        /// <summary>
        /// Returns the first match without filtering on any other field, or null when nothing has
        /// that hash.
        /// </summary>
        public async Task<IntercomInviteOccupantSession> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default)
        {
            if (MemoryCollection != null)
                return MemoryCollection.Values.Cast<IntercomInviteOccupantSession>().FirstOrDefault(x => x.TokenHash == tokenHash);

            return await MongoCollection.Find(x => x.TokenHash == tokenHash).FirstOrDefaultAsync(ct);
        }
    }
}
