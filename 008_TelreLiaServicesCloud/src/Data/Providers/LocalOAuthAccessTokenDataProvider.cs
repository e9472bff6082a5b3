/*
 * Keeps OAuth access tokens for local client sessions either in an in-memory collection or in
 * MongoDB, and takes the memory path whenever MemoryCollection is set. Both reads and renewals
 * match a token by hash only while its ExpiresAt is still later than the current UTC time, so an
 * expired token behaves as if it were missing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

/// <summary>
/// Persistencia de cada access_token de OAuth emitido a una sesion de cliente local,
/// indexado por hash.
///
/// El TTL se renueva via <see cref="TrySetExpiresAtAsync"/>; si deja de renovarse,
/// el token expira solo.
/// </summary>
public class LocalOAuthAccessTokenDataProvider : BaseDataProvider<LocalOAuthAccessToken>
{
    public LocalOAuthAccessTokenDataProvider(IMongoDatabase database) : base(database) { }
    public LocalOAuthAccessTokenDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        if (MongoCollection is null) return;
        // The unique index rejects a second document with the same TokenHash. The TTL index with
        // zero delay lets MongoDB delete a document once its ExpiresAt passes, but that removal
        // runs in a periodic background pass.
        await MongoCollection.Indexes.CreateManyAsync(new[]
        {
            new CreateIndexModel<LocalOAuthAccessToken>(
                Builders<LocalOAuthAccessToken>.IndexKeys.Ascending(x => x.TokenHash),
                new CreateIndexOptions { Unique = true, Name = "tokenHash_unique" }),
            new CreateIndexModel<LocalOAuthAccessToken>(
                Builders<LocalOAuthAccessToken>.IndexKeys.Ascending(x => x.ExpiresAt),
                new CreateIndexOptions { ExpireAfter = TimeSpan.Zero, Name = "ttl_expiresAt" })
        }, ct);
    }

    public async Task<LocalOAuthAccessToken?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
        {
            return MemoryCollection.Values.Cast<LocalOAuthAccessToken>()
                .FirstOrDefault(x => x.TokenHash == tokenHash && x.ExpiresAt > DateTimeOffset.UtcNow);
        }
        // The expiry filter is still needed with the TTL index, because an expired document can
        // stay in the collection until the next background pass.
        return await MongoCollection!.Find(x => x.TokenHash == tokenHash && x.ExpiresAt > DateTimeOffset.UtcNow)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<bool> TrySetExpiresAtAsync(string tokenHash, DateTimeOffset expiresAt, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
        {
            var itemMem = MemoryCollection.Values.Cast<LocalOAuthAccessToken>()
                .FirstOrDefault(x => x.TokenHash == tokenHash && x.ExpiresAt > DateTimeOffset.UtcNow);
            if (itemMem is null) return false;
            itemMem.ExpiresAt = expiresAt;
            return true;
        }
        var result = await MongoCollection!.UpdateOneAsync(
            x => x.TokenHash == tokenHash && x.ExpiresAt > DateTimeOffset.UtcNow,
            Builders<LocalOAuthAccessToken>.Update.Set(x => x.ExpiresAt, expiresAt),
            cancellationToken: ct);
        // ModifiedCount counts only changed documents, so writing the value already stored gives
        // false. Example: a token due at 10:00 and renewed at 09:59 gives true; at 10:01 it no
        // longer matches the filter and gives false.
        return result.ModifiedCount > 0;
    }
}
