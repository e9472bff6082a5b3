/*
 * Keeps one settings dictionary per provider, with the provider name trimmed and lower-cased so it
 * serves as both the document Id and the Provider field. Whole-dictionary upserts replace all
 * stored settings, while single-setting writes read the current dictionary, copy it, change one
 * key and upsert the copy. Reads of a single setting treat blank values as absent.
 */
using TelreLia.Services.Cloud.Data.Memory;
using TelreLia.Services.Cloud.Data.Model;
using MongoDB.Driver;

namespace TelreLia.Services.Cloud.Data.Providers
{
    public class CloudProviderConfigDataProvider : BaseDataProvider<CloudProviderConfig>
    {
        public CloudProviderConfigDataProvider(IMongoDatabase database) : base(database) { }
        public CloudProviderConfigDataProvider(MemoryCloudDatabase memory) : base(memory) { }

        /// <summary>
        /// The unique index on Provider backs the rule that each normalized provider name has one
        /// document.
        /// </summary>
        public override async Task EnsureIndexesAsync(CancellationToken ct = default)
        {
            if (MongoCollection == null) return;

            var providerIndex = new CreateIndexModel<CloudProviderConfig>(
                Builders<CloudProviderConfig>.IndexKeys.Ascending(x => x.Provider),
                new CreateIndexOptions { Unique = true });

            await MongoCollection.Indexes.CreateManyAsync(new[] { providerIndex }, ct);
        }

        /// <summary>
        /// " Foo " and "foo" resolve to the same Id "foo", so callers may pass names in any case or
        /// padding.
        /// </summary>
        public Task<CloudProviderConfig> FindByProviderAsync(string provider, CancellationToken ct = default)
        {
            var id = NormalizeProvider(provider);
            return GetByIdAsync(id, ct);
        }

        /// <summary>
        /// Replaces the entire Settings dictionary and stamps UpdatedAt with the current UTC time;
        /// keys left out of settings are not kept.
        /// </summary>
        public Task UpsertProviderAsync(string provider, Dictionary<string, string> settings, CancellationToken ct = default)
        {
            var id = NormalizeProvider(provider);
            return UpsertAsync(new CloudProviderConfig
            {
                Id = id,
                Provider = id,
                Settings = settings,
                UpdatedAt = DateTimeOffset.UtcNow
            }, ct);
        }

        public async Task SetSettingAsync(string provider, string key, string value, CancellationToken ct = default)
        {
            var id = NormalizeProvider(provider);
            var current = await GetByIdAsync(id, ct);
            // The copy uses ordinal comparison, so keys written through this method are
            // case-sensitive. A missing document or an empty dictionary starts from a fresh one.
            var settings = current?.Settings != null && current.Settings.Count > 0
                ? new Dictionary<string, string>(current.Settings, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);

            settings[key] = value;
            // The id is already normalized; normalizing it again in UpsertProviderAsync leaves it
            // unchanged.
            await UpsertProviderAsync(id, settings, ct);
        }

        public async Task<string> GetSettingAsync(string provider, string key, CancellationToken ct = default)
        {
            var cfg = await FindByProviderAsync(provider, ct);
            if (cfg?.Settings == null)
                return null;
            // A value of "  x " returns "x"; a value that is only whitespace returns null, as a
            // missing key does.
            return cfg.Settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : null;
        }

        /// <summary>
        /// The provider must not be null, because Trim is called on it directly.
        /// </summary>
        private static string NormalizeProvider(string provider)
        {
            return provider.Trim().ToLowerInvariant();
        }
    }
}
