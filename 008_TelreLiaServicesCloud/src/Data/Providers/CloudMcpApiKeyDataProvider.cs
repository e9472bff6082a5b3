/*
 * Stores and looks up API keys by hash, reading from an in-memory collection when one is present
 * and from MongoDB otherwise. Lookup by hash returns a key only while it is enabled and not past
 * its expiry, while listing by account returns every key for that account, newest first. Indexes
 * are created only in MongoDB mode.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;
using System.Collections.Concurrent;

namespace TelreLia.Services.Cloud.Data.Providers
{
    public class CloudMcpApiKeyDataProvider : BaseDataProvider<CloudMcpApiKey>
    {
        public CloudMcpApiKeyDataProvider(IMongoDatabase database) : base(database) { }
        public CloudMcpApiKeyDataProvider(MemoryCloudDatabase memory) : base(memory) { }

        /// <summary>
        /// Memory mode has no indexes, so the method ends at once there; in MongoDB the unique
        /// index rejects a second document with the same KeyHash.
        /// </summary>
        public override async Task EnsureIndexesAsync(CancellationToken ct = default)
        {
            if (MongoCollection == null) return;
            var keyHashIndex = new CreateIndexModel<CloudMcpApiKey>(
                Builders<CloudMcpApiKey>.IndexKeys.Ascending(x => x.KeyHash),
                new CreateIndexOptions { Unique = true });
            var accountIndex = new CreateIndexModel<CloudMcpApiKey>(
                Builders<CloudMcpApiKey>.IndexKeys.Ascending(x => x.AccountId));
            await MongoCollection.Indexes.CreateManyAsync(new[] { keyHashIndex, accountIndex }, ct);
        }

        public async Task<CloudMcpApiKey> FindByKeyHashAsync(string keyHash, CancellationToken ct = default)
        {
            CloudMcpApiKey hit;
            if (MemoryCollection != null)
            {
                // Disabled keys are dropped in the query itself; expiry is checked afterwards, in
                // process.
                hit = MemoryCollection.Values.Cast<CloudMcpApiKey>().FirstOrDefault(x => x.KeyHash == keyHash && x.Enabled);
            }
            else
            {
                hit = await MongoCollection.Find(x => x.KeyHash == keyHash && x.Enabled).FirstOrDefaultAsync(ct);
            }

            if (hit == null)
                return null;
            // A null ExpiresAt means the key does not expire. A key whose ExpiresAt is one second
            // before now yields null, the same result a missing or disabled key gives.
            if (hit.ExpiresAt.HasValue && hit.ExpiresAt.Value < DateTimeOffset.UtcNow)
                return null;
            return hit;
        }

        /// <summary>
        /// Disabled and expired keys are included, sorted by CreatedAt descending on both paths.
        /// </summary>
        public async Task<IReadOnlyList<CloudMcpApiKey>> FindByAccountIdAsync(string accountId, CancellationToken ct = default)
        {
            if (MemoryCollection != null)
            {
                return MemoryCollection.Values.Cast<CloudMcpApiKey>()
                    .Where(x => x.AccountId == accountId)
                    .OrderByDescending(x => x.CreatedAt)
                    .ToList();
            }

            return await MongoCollection.Find(x => x.AccountId == accountId)
                .SortByDescending(x => x.CreatedAt)
                .ToListAsync(ct);
        }
    }
}
