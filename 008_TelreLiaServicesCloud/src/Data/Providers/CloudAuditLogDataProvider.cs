/*
 * Stores audit rows that a MongoDB TTL index expires, and pages one account's rows newest first,
 * optionally narrowed by kind and an inclusive time window. QueryAsync parses the cursor once,
 * then applies the same keyset filter either with LINQ over the in-memory store or as a Mongo
 * filter. Both paths sort by CreatedAt then Id descending, fetch one row beyond the limit, and
 * build the next cursor from the last row they return.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

/// <summary>
/// Cloud audit log. Rows expire at <c>ExpiresAt</c> via a Mongo TTL index.
/// </summary>
public class CloudAuditLogDataProvider : BaseDataProvider<CloudAuditLog>
{
    /// <summary>30 days.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    public CloudAuditLogDataProvider(IMongoDatabase database) : base(database) { }
    public CloudAuditLogDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // Index creation applies only to Mongo; memory mode returns at once.
        if (MongoCollection is null) return;

        // The two sparse indexes leave out documents that lack AccountId or PublicId respectively.
        var indexes = new[]
        {
            // The TTL deletion itself: expireAfterSeconds 0 -> document goes when
            // ExpiresAt passes.
            new CreateIndexModel<CloudAuditLog>(
                Builders<CloudAuditLog>.IndexKeys.Ascending(x => x.ExpiresAt),
                new CreateIndexOptions { ExpireAfter = TimeSpan.Zero, Name = "ttl_expiresAt" }),

            // Queries are "this account / this kind, recent first".
            new CreateIndexModel<CloudAuditLog>(
                Builders<CloudAuditLog>.IndexKeys
                    .Ascending(x => x.Kind)
                    .Descending(x => x.CreatedAt),
                new CreateIndexOptions { Name = "kind_createdAt" }),

            new CreateIndexModel<CloudAuditLog>(
                Builders<CloudAuditLog>.IndexKeys
                    .Ascending(x => x.AccountId)
                    .Descending(x => x.CreatedAt),
                new CreateIndexOptions { Name = "accountId_createdAt", Sparse = true }),
            new CreateIndexModel<CloudAuditLog>(
                Builders<CloudAuditLog>.IndexKeys
                    .Ascending(x => x.PublicId)
                    .Descending(x => x.CreatedAt),
                new CreateIndexOptions { Name = "publicId_createdAt", Sparse = true }),
        };
        await MongoCollection.Indexes.CreateManyAsync(indexes, ct);
    }

    /// <summary>
    /// One page of an account's activity, newest first. The cursor is <c>{CreatedAt:O}|{Id}</c>
    /// for the last row of the previous page; a malformed cursor is treated as "start over".
    /// </summary>
    public async Task<(IReadOnlyList<CloudAuditLog> Items, string? NextCursor)> QueryAsync(
        string accountId, string? kind,
        DateTimeOffset? from, DateTimeOffset? to, string? cursor,
        int limit = 50, CancellationToken ct = default)
    {
        // Out-of-range page sizes are pulled into range rather than rejected: 0 becomes 1 and 500
        // becomes 200.
        limit = Math.Clamp(limit, 1, 200);

        DateTimeOffset? cAt = null;
        string?         cId = null;
        if (!string.IsNullOrWhiteSpace(cursor))
        {
            // Splitting at the first bar only keeps any bar inside the Id intact. A cursor with no
            // bar or an unparsable timestamp leaves both values null, so the query starts again
            // from the newest row.
            var parts = cursor.Split('|', 2);
            if (parts.Length == 2 &&
                DateTimeOffset.TryParse(parts[0], null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var at))
            {
                cAt = at;
                cId = parts[1];
            }
        }

        if (MemoryCollection is not null)
        {
            IEnumerable<CloudAuditLog> q = MemoryCollection.Values.Cast<CloudAuditLog>()
                .Where(x => x.AccountId == accountId);
            if (!string.IsNullOrWhiteSpace(kind)) q = q.Where(x => x.Kind == kind);
            if (from.HasValue) q = q.Where(x => x.CreatedAt >= from.Value);
            if (to.HasValue)   q = q.Where(x => x.CreatedAt <= to.Value);
            // Keyset step: keep only rows that come after the cursor row in descending order,
            // meaning older rows, or rows just as old with an ordinally smaller Id.
            if (cAt.HasValue && cId is not null)
            {
                // These non-nullable copies let the deferred Where lambda compare plain values.
                var fixedCAt = cAt.Value;
                var fixedCId = cId;
                q = q.Where(x => x.CreatedAt < fixedCAt ||
                                 (x.CreatedAt == fixedCAt &&
                                  string.CompareOrdinal(x.Id, fixedCId) < 0));
            }
            // Id breaks ties between rows with equal CreatedAt, which gives the stable order that
            // the cursor filter relies on.
            var memOrdered = q.OrderByDescending(x => x.CreatedAt)
                              .ThenByDescending(x => x.Id)
                              .Take(limit + 1)
                              .ToList();
            string? mNext = null;
            // Example with limit 2: rows at t3, t2 and t1 come back as three rows. The cursor is
            // built from the t2 row, only t3 and t2 are returned, and the next call's filter
            // yields t1.
            if (memOrdered.Count > limit)
            {
                var last = memOrdered[limit - 1];
                mNext = $"{last.CreatedAt:O}|{last.Id}";
                memOrdered = memOrdered.Take(limit).ToList();
            }
            return (memOrdered, mNext);
        }

        // Results are always filtered by account. A null or blank kind adds no kind condition, and
        // the from/to bounds are inclusive.
        var filter = Builders<CloudAuditLog>.Filter.Eq(x => x.AccountId, accountId);
        if (!string.IsNullOrWhiteSpace(kind))
            filter &= Builders<CloudAuditLog>.Filter.Eq(x => x.Kind, kind);
        if (from.HasValue)
            filter &= Builders<CloudAuditLog>.Filter.Gte(x => x.CreatedAt, from.Value);
        if (to.HasValue)
            filter &= Builders<CloudAuditLog>.Filter.Lte(x => x.CreatedAt, to.Value);
        // This is the same keyset condition as the memory path: CreatedAt before the cursor time,
        // or CreatedAt equal to it with Id less than the cursor Id.
        if (cAt.HasValue && cId is not null)
            filter &= Builders<CloudAuditLog>.Filter.Or(
                Builders<CloudAuditLog>.Filter.Lt(x => x.CreatedAt, cAt.Value),
                Builders<CloudAuditLog>.Filter.And(
                    Builders<CloudAuditLog>.Filter.Eq(x => x.CreatedAt, cAt.Value),
                    Builders<CloudAuditLog>.Filter.Lt(x => x.Id, cId)));

        // Fetch one extra row to learn whether there is a next page.
        var rows = await MongoCollection!.Find(filter)
            .SortByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Limit(limit + 1)
            .ToListAsync(ct);

        string? next = null;
        // With no extra row this is the last page, and the cursor stays null.
        if (rows.Count > limit)
        {
            var last = rows[limit - 1];
            next = $"{last.CreatedAt:O}|{last.Id}";
            rows = rows.Take(limit).ToList();
        }
        return (rows, next);
    }
}
