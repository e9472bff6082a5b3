/*
 * Stores single-use auth challenges keyed by token hash, with a MongoDB TTL index that deletes
 * each one after its ExpiresAt time. A challenge can be peeked without being used up, or taken,
 * which marks it consumed so later lookups miss it. Both lookups also filter on Consumed and on
 * ExpiresAt against the current UTC time, because TTL deletion is not immediate and memory mode
 * has no TTL.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers
{
    public class LocalAuthChallengeDataProvider : BaseDataProvider<LocalAuthChallenge>
    {
        public LocalAuthChallengeDataProvider(IMongoDatabase database) : base(database) { }
        public LocalAuthChallengeDataProvider(MemoryCloudDatabase memory) : base(memory) { }

        public override async Task EnsureIndexesAsync(CancellationToken ct = default)
        {
            if (MongoCollection == null) return;

            var tokenIdx = new CreateIndexModel<LocalAuthChallenge>(
                Builders<LocalAuthChallenge>.IndexKeys.Ascending(x => x.TokenHash),
                new CreateIndexOptions { Unique = true, Name = "tokenHash_unique" });

            // An ExpireAfter of zero makes MongoDB delete a document as soon as its ExpiresAt time
            // has passed.
            var ttlIdx = new CreateIndexModel<LocalAuthChallenge>(
                Builders<LocalAuthChallenge>.IndexKeys.Ascending(x => x.ExpiresAt),
                new CreateIndexOptions { ExpireAfter = TimeSpan.Zero, Name = "ttl_expiresAt" });

            await MongoCollection.Indexes.CreateManyAsync(new[] { tokenIdx, ttlIdx }, ct);
        }

        /// <summary>
        /// Read-only check: it leaves Consumed unchanged, so the same challenge can still be taken
        /// afterwards.
        /// </summary>
        public async Task<LocalAuthChallenge?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default)
        {
            if (MemoryCollection != null)
            {
                return MemoryCollection.Values.Cast<LocalAuthChallenge>()
                    .FirstOrDefault(x => x.TokenHash == tokenHash
                                         && !x.Consumed
                                         && x.ExpiresAt > DateTimeOffset.UtcNow);
            }

            return await MongoCollection.Find(x => x.TokenHash == tokenHash
                                                   && !x.Consumed
                                                   && x.ExpiresAt > DateTimeOffset.UtcNow)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Returns null when the hash is unknown, already consumed or past ExpiresAt; otherwise it
        /// returns the challenge with Consumed set to true.
        /// </summary>
        public async Task<LocalAuthChallenge?> TakeByTokenHashAsync(string tokenHash, CancellationToken ct = default)
        {
            if (MemoryCollection != null)
            {
                var hit = MemoryCollection.Values.Cast<LocalAuthChallenge>()
                    .FirstOrDefault(x => x.TokenHash == tokenHash
                                         && !x.Consumed
                                         && x.ExpiresAt > DateTimeOffset.UtcNow);
                if (hit == null)
                    return null;
                hit.Consumed = true;
                // The flagged object is written back under its Id so the collection entry holds
                // the consumed state.
                MemoryCollection[hit.Id] = hit;
                return hit;
            }

            // Matching and setting Consumed happen in one MongoDB operation, so two concurrent
            // takes of the same token cannot both match the document. ReturnDocument.After returns
            // it with Consumed already true.
            return await MongoCollection.FindOneAndUpdateAsync<LocalAuthChallenge>(
                x => x.TokenHash == tokenHash && !x.Consumed && x.ExpiresAt > DateTimeOffset.UtcNow,
                Builders<LocalAuthChallenge>.Update.Set(x => x.Consumed, true),
                new FindOneAndUpdateOptions<LocalAuthChallenge>
                {
                    ReturnDocument = ReturnDocument.After
                },
                ct);
        }
    }
}
