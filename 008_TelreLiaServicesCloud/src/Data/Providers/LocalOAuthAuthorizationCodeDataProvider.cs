using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

/// <summary>
/// Persistencia de authorization_code OAuth emitidos por el backend local. Es efimero:
/// cada codigo tiene un TTL y se elimina en cuanto se consume
/// (single-use, atomico via <see cref="TakeByCodeHashAsync"/>).
/// </summary>
public class LocalOAuthAuthorizationCodeDataProvider : BaseDataProvider<LocalOAuthAuthorizationCode>
{
    public LocalOAuthAuthorizationCodeDataProvider(IMongoDatabase database) : base(database) { }
    public LocalOAuthAuthorizationCodeDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // The unique hash index makes a repeated code hash fail on insert, so a take matches at
        // most one document.
        if (MongoCollection is null) return;
        await MongoCollection.Indexes.CreateManyAsync(new[]
        {
            new CreateIndexModel<LocalOAuthAuthorizationCode>(
                Builders<LocalOAuthAuthorizationCode>.IndexKeys.Ascending(x => x.CodeHash),
                new CreateIndexOptions { Unique = true, Name = "codeHash_unique" }),
            new CreateIndexModel<LocalOAuthAuthorizationCode>(
                Builders<LocalOAuthAuthorizationCode>.IndexKeys.Ascending(x => x.ExpiresAt),
                new CreateIndexOptions { ExpireAfter = TimeSpan.Zero, Name = "ttl_expiresAt" })
        }, ct);
    }

    /// <summary>
    /// Consume atomicamente un authorization_code: lo busca por su hash y lo borra en
    /// una sola operacion. Devuelve null si no existe (single-use real).
    /// </summary>
    public async Task<LocalOAuthAuthorizationCode?> TakeByCodeHashAsync(string codeHash, CancellationToken ct = default)
    {
        if (MemoryCollection is not null)
        {
            var item = MemoryCollection.Values.Cast<LocalOAuthAuthorizationCode>()
                .FirstOrDefault(x => x.CodeHash == codeHash);
            // An unknown or already consumed hash yields null.
            if (item is null) return null;
            // Two callers can both find the same item before either removes it; only the caller
            // whose removal succeeds gets it, matching the single use of FindOneAndDeleteAsync.
            if (!MemoryCollection.TryRemove(item.Id, out _)) return null;
            return item;
        }
        // Expiry is not checked here; an expired code not yet swept by the TTL index is still
        // returned.
        return await MongoCollection!.FindOneAndDeleteAsync(x => x.CodeHash == codeHash, cancellationToken: ct);
    }
}
