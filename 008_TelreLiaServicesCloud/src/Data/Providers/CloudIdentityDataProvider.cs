/*
 * Maps an issuer and subject pair to a record linked to an account, kept in memory or in MongoDB.
 * In Mongo the pair is unique, while AccountId is indexed without uniqueness. One account can
 * therefore carry several identities, but each issuer/subject pair belongs to exactly one record.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers;

/// <summary>
/// Links federated identities to accounts. The unique <c>{issuer, subject}</c> index is the
/// concurrency guard the spec demands for the "link both, never overwrite" rule.
/// </summary>
public class CloudIdentityDataProvider : BaseDataProvider<CloudIdentity>
{
    public CloudIdentityDataProvider(IMongoDatabase database) : base(database) { }
    public CloudIdentityDataProvider(MemoryCloudDatabase memory) : base(memory) { }

    public override async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // There is nothing to index in memory mode.
        if (MongoCollection is null) return;
        var indexes = new[]
        {
            new CreateIndexModel<CloudIdentity>(
                Builders<CloudIdentity>.IndexKeys
                    .Ascending(x => x.Issuer)
                    .Ascending(x => x.Subject),
                new CreateIndexOptions { Unique = true }),
            new CreateIndexModel<CloudIdentity>(
                Builders<CloudIdentity>.IndexKeys.Ascending(x => x.AccountId)),
        };
        await MongoCollection.Indexes.CreateManyAsync(indexes, ct);
    }

    public async Task<CloudIdentity?> FindByIssuerSubjectAsync(string issuer, string subject,
        CancellationToken ct = default)
    {
        // Issuer and subject are compared exactly and ordinally, with no trimming or case folding,
        // unlike the email lookups in the other providers.
        if (MemoryCollection is not null)
            return MemoryCollection.Values.Cast<CloudIdentity>()
                .FirstOrDefault(x => string.Equals(x.Issuer, issuer, StringComparison.Ordinal)
                                  && string.Equals(x.Subject, subject, StringComparison.Ordinal));
        // Returns null when no record matches the pair.
        return await MongoCollection!.Find(x => x.Issuer == issuer && x.Subject == subject)
            .FirstOrDefaultAsync(ct);
    }
}
