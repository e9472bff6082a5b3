/*
 * Tracks connected servers by ServerKeyId and refreshes their heartbeat, node and internal base
 * URL. In MongoDB a TTL index on LastHeartbeat removes a server document once its last heartbeat
 * is older than TunnelPresence.TtlExpireAfter, so repeated heartbeats keep a record alive. The
 * in-memory path has no such expiry.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Tunnel;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers
{
    public class ConnectedServerDataProvider : BaseDataProvider<ConnectedServer>
    {
        public ConnectedServerDataProvider(IMongoDatabase database) : base(database) { }
        public ConnectedServerDataProvider(MemoryCloudDatabase memory) : base(memory) { }

        public override async Task EnsureIndexesAsync(CancellationToken ct = default)
        {
            if (MongoCollection == null) return;

            // Unique, so a heartbeat update matches at most one document.
            var keyIndex = new CreateIndexModel<ConnectedServer>(
                Builders<ConnectedServer>.IndexKeys.Ascending(x => x.ServerKeyId),
                new CreateIndexOptions { Unique = true });

            // MongoDB deletes a document once LastHeartbeat plus this span has passed. The
            // deletion runs in the background, so a stale document can briefly remain readable.
            var expireIndex = new CreateIndexModel<ConnectedServer>(
                Builders<ConnectedServer>.IndexKeys.Ascending(x => x.LastHeartbeat),
                new CreateIndexOptions
                {
                    ExpireAfter = TunnelPresence.TtlExpireAfter
                });

            await MongoCollection.Indexes.CreateManyAsync(new[] { keyIndex, expireIndex }, ct);
        }

        public async Task<ConnectedServer> FindByServerKeyIdAsync(string serverKeyId, CancellationToken ct = default)
        {
            if (MemoryCollection != null)
                return MemoryCollection.Values.Cast<ConnectedServer>().FirstOrDefault(x => x.ServerKeyId == serverKeyId);

            return await MongoCollection.Find(x => x.ServerKeyId == serverKeyId).FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Updates only a server that already exists; it never creates one.
        /// </summary>
        public async Task TouchHeartbeatAsync(string serverKeyId, string nodeId, string internalBaseUrl, CancellationToken ct = default)
        {
            var now = DateTimeOffset.UtcNow;
            if (MemoryCollection != null)
            {
                var doc = MemoryCollection.Values.Cast<ConnectedServer>().FirstOrDefault(x => x.ServerKeyId == serverKeyId);
                // An unknown ServerKeyId changes nothing here, just as the MongoDB update below
                // matches no document.
                if (doc == null) return;
                // The in-memory object is changed in place, with no write back to the collection.
                doc.LastHeartbeat = now;
                doc.NodeId = nodeId;
                doc.InternalBaseUrl = internalBaseUrl;
                return;
            }

            // All three fields are set in one update, so node and URL change together with the
            // heartbeat time.
            var update = Builders<ConnectedServer>.Update
                .Set(x => x.LastHeartbeat, now)
                .Set(x => x.NodeId, nodeId)
                .Set(x => x.InternalBaseUrl, internalBaseUrl);

            await MongoCollection.UpdateOneAsync(x => x.ServerKeyId == serverKeyId, update, cancellationToken: ct);
        }
    }
}
