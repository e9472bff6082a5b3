/*
 * Looks up intercom invites by token hash, with MongoDB indexes on TokenHash, which is unique, and
 * on ServerKeyId. The in-memory collection is searched when present; otherwise the MongoDB
 * collection is queried.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers
{
    public class IntercomInviteDataProvider : BaseDataProvider<IntercomInvite>
    {
        public IntercomInviteDataProvider(IMongoDatabase database) : base(database) { }
        public IntercomInviteDataProvider(MemoryCloudDatabase memory) : base(memory) { }

        public override async Task EnsureIndexesAsync(CancellationToken ct = default)
        {
            if (MongoCollection == null) return;
            // The two indexes are created one after another, so a failure on the first stops the
            // second from being created.
            await MongoCollection.Indexes.CreateOneAsync(
                new CreateIndexModel<IntercomInvite>(
                    Builders<IntercomInvite>.IndexKeys.Ascending(x => x.TokenHash),
                    new CreateIndexOptions { Unique = true }), cancellationToken: ct);
            await MongoCollection.Indexes.CreateOneAsync(
                new CreateIndexModel<IntercomInvite>(
                    Builders<IntercomInvite>.IndexKeys.Ascending(x => x.ServerKeyId)), cancellationToken: ct);
        }

        /// <summary>
        /// Returns the matching invite as stored, with no check on expiry or state, or null when
        /// none matches.
        /// </summary>
        public async Task<IntercomInvite> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default)
        {
            if (MemoryCollection != null)
                return MemoryCollection.Values.Cast<IntercomInvite>().FirstOrDefault(x => x.TokenHash == tokenHash);

            return await MongoCollection.Find(x => x.TokenHash == tokenHash).FirstOrDefaultAsync(ct);
        }
    }
}
