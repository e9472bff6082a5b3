using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Data.Providers;

namespace TelreLia.Services.Cloud.Data;

/// <summary>
/// Reads per-provider settings and the OpenAI domain-challenge token from
/// <see cref="CloudProviderConfig"/>. Small read-through caches keep repeated lookups off the
/// database; callers must call <see cref="InvalidateCache"/> after writing.
/// </summary>
public sealed class CloudProviderConfigService
{
	/// <summary>Config changes made in other processes are picked up within this window.</summary>
	private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

	private readonly CloudProviderConfigDataProvider _configs;

	private string? _openAiChallengeToken;
	/// <summary>
	/// Separate flag because a null token is a valid cached result, so an unset token is not
	/// re-queried on every call.
	/// </summary>
	private bool _openAiChallengeCached;
	private DateTimeOffset _openAiChallengeCachedAt;

	private Dictionary<string, CloudProviderConfig>? _providerCache;
	private DateTimeOffset _providerCacheAt;

	private readonly object _gate = new();

	public CloudProviderConfigService(CloudProviderConfigDataProvider configs)
	{
		_configs = configs;
	}

	/// <summary>The stored OpenAI domain-verification token, or null when unset.</summary>
	public async Task<string?> GetOpenAiDomainChallengeTokenAsync(CancellationToken ct = default)
	{
		lock (_gate)
		{
			// A value cached at time t is served until t plus 30 seconds, then reloaded.
			if (_openAiChallengeCached && DateTimeOffset.UtcNow - _openAiChallengeCachedAt < CacheTtl)
				return _openAiChallengeToken;
		}

		// Read outside the lock because a lock cannot span an await, so concurrent misses may each
		// query and the last one to finish is kept.
		string? token = await _configs.GetSettingAsync("openai", "DomainChallengeToken", ct);

		lock (_gate)
		{
			_openAiChallengeToken = token;
			_openAiChallengeCached = true;
			_openAiChallengeCachedAt = DateTimeOffset.UtcNow;
		}

		return token;
	}

	/// <summary>The stored document for one provider, or null when none exists.</summary>
	public async Task<CloudProviderConfig?> GetProviderAsync(string provider, CancellationToken ct = default)
	{
		Dictionary<string, CloudProviderConfig> map = await GetProviderMapAsync(ct);
		return map.TryGetValue(provider.Trim().ToLowerInvariant(), out CloudProviderConfig? cfg) ? cfg : null;
	}

	/// <summary>True when the provider document exists and its <c>Enabled</c> setting is truthy.</summary>
	public async Task<bool> IsProviderEnabledAsync(string provider, CancellationToken ct = default)
	{
		CloudProviderConfig? cfg = await GetProviderAsync(provider, ct);
		if (cfg is null)
			return false;
		return cfg.Settings.TryGetValue("Enabled", out string? v) && CloudProviders.IsTruthy(v);
	}

	/// <summary>One key of a provider document, or null when unset.</summary>
	public async Task<string?> GetSettingAsync(string provider, string key, CancellationToken ct = default)
	{
		CloudProviderConfig? cfg = await GetProviderAsync(provider, ct);
		if (cfg is null)
			return null;
		return cfg.Settings.TryGetValue(key, out string? v) ? v : null;
	}

	/// <summary>
	/// Which sign-in-to-the-console options to offer. Google / Apple / Microsoft each follow their
	/// <c>CloudProviderConfig</c> document (<c>Enabled</c> + <c>ClientId</c> required);
	/// <c>localOAuthAsEnabled</c> is the local OAuth flag, which an <c>Enabled</c> setting in the
	/// <c>localoauth</c> provider document can only narrow.
	/// </summary>
	public async Task<ConsoleLoginProviders> GetConsoleLoginProvidersAsync(bool localOAuthAsEnabled, CancellationToken ct = default)
	{
		CloudProviderConfig? google = await GetProviderAsync("google", ct);
		CloudProviderConfig? apple = await GetProviderAsync("apple", ct);
		CloudProviderConfig? microsoft = await GetProviderAsync("microsoft", ct);
		CloudProviderConfig? local = await GetProviderAsync("localoauth", ct);

		bool googleOn = IsSocialEnabled(google);
		bool appleOn = IsSocialEnabled(apple);
		bool microOn = IsSocialEnabled(microsoft);

		bool localOn = localOAuthAsEnabled;
		// An absent localoauth document, or one without Enabled, leaves the passed flag unchanged;
		// a present setting can only turn it off.
		if (local is not null && local.Settings.TryGetValue("Enabled", out string? localEnabled))
			localOn = localOAuthAsEnabled && CloudProviders.IsTruthy(localEnabled);

		return new ConsoleLoginProviders(
			localOn,
			googleOn,
			googleOn ? Get(google!, "ClientId") : null,
			appleOn,
			appleOn ? Get(apple!, "ClientId") : null,
			microOn,
			microOn ? Get(microsoft!, "ClientId") : null);
	}

	private static bool IsSocialEnabled(CloudProviderConfig? cfg)
		=> cfg is not null
			&& CloudProviders.IsTruthy(Get(cfg, "Enabled"))
			&& !string.IsNullOrWhiteSpace(Get(cfg, "ClientId"));

	private async Task<Dictionary<string, CloudProviderConfig>> GetProviderMapAsync(CancellationToken ct)
	{
		lock (_gate)
		{
			if (_providerCache is not null && DateTimeOffset.UtcNow - _providerCacheAt < CacheTtl)
				return _providerCache;
		}

		// Loads every provider document at once, so each lookup within the window costs no
		// database call; concurrent misses may each load.
		IReadOnlyList<CloudProviderConfig> all = await _configs.FindAsync(_ => true, ct);
		// Keys are lowercased to match the trimmed, lowercased lookup; two documents whose
		// provider names differ only by case make ToDictionary throw.
		var map = all.ToDictionary(x => x.Provider.ToLowerInvariant(), StringComparer.OrdinalIgnoreCase);

		lock (_gate)
		{
			_providerCache = map;
			_providerCacheAt = DateTimeOffset.UtcNow;
		}

		return map;
	}

	/// <summary>Drop cached values; call right after writing provider documents.</summary>
	public void InvalidateCache()
	{
		lock (_gate)
		{
			_openAiChallengeCached = false;
			_openAiChallengeToken = null;
			// The timestamp is left alone because a null map already forces a reload.
			_providerCache = null;
		}
	}

	private static string? Get(CloudProviderConfig cfg, string key)
		=> cfg.Settings.TryGetValue(key, out string? v) ? v : null;
}

/// <summary>Which providers the console login shows, and their client ids.</summary>
public sealed record ConsoleLoginProviders(
	bool LocalEnabled,
	bool GoogleEnabled,
	string? GoogleClientId,
	bool AppleEnabled,
	string? AppleClientId,
	bool MicrosoftEnabled,
	string? MicrosoftClientId);
