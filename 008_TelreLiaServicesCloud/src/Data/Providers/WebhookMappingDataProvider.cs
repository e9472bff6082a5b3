/*
 * Stores and looks up webhook mappings in either a MongoDB collection or an in-memory collection.
 * Each query checks the memory collection first and otherwise goes to Mongo. A unique index on
 * PublicId is created only for Mongo.
 */
using System.Linq.Expressions;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

public class WebhookMappingDataProvider : BaseDataProvider<WebhookMapping>
{
    public WebhookMappingDataProvider(IMongoDatabase database) : base(database) { }
    public WebhookMappingDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // Memory storage has no indexes, so this returns without doing anything.
        if (MongoCollection is null) return;
        // The unique index makes Mongo reject a second mapping with the same PublicId.
        await MongoCollection.Indexes.CreateOneAsync(
            new CreateIndexModel<WebhookMapping>(
                Builders<WebhookMapping>.IndexKeys.Ascending(x => x.PublicId),
                new CreateIndexOptions { Unique = true }),
            cancellationToken: ct);
    }

    public async Task<WebhookMapping?> FindByPublicIdAsync(string publicId, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
        {
            // Only enabled mappings match, so a disabled mapping gives null here but is still
            // found by GetByPublicIdAsync.
            return MemoryCollection.Values.Cast<WebhookMapping>()
                .FirstOrDefault(x => x.PublicId == publicId && x.Enabled);
        }

        return await MongoCollection!.Find(x => x.PublicId == publicId && x.Enabled)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Lookup by public id without enabled filter — used by Web GUI route POST.</summary>
    public async Task<WebhookMapping?> GetByPublicIdAsync(string publicId, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
        {
            return MemoryCollection.Values.Cast<WebhookMapping>()
                .FirstOrDefault(x => x.PublicId == publicId);
        }

        return await MongoCollection!.Find(x => x.PublicId == publicId).FirstOrDefaultAsync(ct);
    }

    /// <summary>List mappings for a specific set of server-key ids. Used by Cloud MCP
    /// tools chain-filtering by key. Empty input → empty output.</summary>
    public async Task<IReadOnlyList<WebhookMapping>> FindByServerKeyIdsAsync(
        IReadOnlyCollection<string> serverKeyIds, CancellationToken ct = default)
    {
        // An empty id set returns early without querying either store.
        if (serverKeyIds.Count == 0) return Array.Empty<WebhookMapping>();
        if (MemoryCollection is not null)
        {
            // The list is sorted newest first by CreatedAtUtc, the same order as the Mongo sort
            // below.
            return MemoryCollection.Values.Cast<WebhookMapping>()
                .Where(x => serverKeyIds.Contains(x.ServerKeyId))
                .OrderByDescending(x => x.CreatedAtUtc)
                .ToList();
        }
        // The MongoDB driver turns Contains on the id collection into an $in filter.
        return await MongoCollection!.Find(x => serverKeyIds.Contains(x.ServerKeyId))
            .SortByDescending(x => x.CreatedAtUtc)
            .ToListAsync(ct);
    }
}
