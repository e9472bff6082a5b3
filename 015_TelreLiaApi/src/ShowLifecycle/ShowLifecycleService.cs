using Microsoft.Extensions.Logging;
using TelreLia.Core.Settings;

namespace TelreLia.Api.ShowLifecycle;

/// <summary>
/// Brings the open show's settings into force: at start, and again after a cluster join has
/// re-seeded the show.
/// </summary>
public sealed class ShowLifecycleService
{
    private readonly SettingsService _settings;
    private readonly MobileSettingsService _mobileSettings;
    private readonly IHttpsBindingService _https;
    private readonly ILogger<ShowLifecycleService> _logger;

    public ShowLifecycleService(
        SettingsService settings,
        MobileSettingsService mobileSettings,
        IHttpsBindingService https,
        ILogger<ShowLifecycleService> logger)
    {
        _settings = settings;
        _mobileSettings = mobileSettings;
        _https = https;
        _logger = logger;
    }

    /// <summary>
    /// Loads the saved server and mobile settings of the show (creating default rows when there
    /// are none) and applies the HTTPS binding they describe.
    /// </summary>
    public async Task InitializeAtBootAsync(CancellationToken ct = default)
    {
        await _settings.EnsureLoadedAsync().ConfigureAwait(false);
        await _mobileSettings.EnsureLoadedAsync().ConfigureAwait(false);
        var httpsError = await _https.TryApplyAsync(_settings.Current, ct).ConfigureAwait(false);
        if (httpsError is not null)
        {
            _logger.LogWarning("HTTPS binding not applied: {Error}", httpsError);
        }
    }
}
