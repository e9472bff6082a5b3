using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Settings;
using TelreLia.Io.Network.Mdns;

namespace TelreLia.Io.Network;

/// <summary>
/// Advertises this server as <c>_evlavel._tcp</c> on the web console port over mDNS while the
/// mobile settings have <see cref="MobileSettings.MdnsEnabled"/> on, so mobile clients find it
/// without typing an address. Follows changes of that setting.
/// </summary>
public sealed class MdnsAdvertiseService : IHostedService
{
    public const string ServiceType = "_evlavel._tcp";

    private readonly IMdnsService _mdns;
    private readonly ServerPortInfo _ports;
    private readonly MobileSettingsService _mobileSettings;
    private readonly ILogger<MdnsAdvertiseService> _logger;
    private readonly object _lock = new();
    private IDisposable? _advertisement;
    private bool _running;

    public MdnsAdvertiseService(
        IMdnsService mdns,
        ServerPortInfo ports,
        MobileSettingsService mobileSettings,
        ILogger<MdnsAdvertiseService> logger)
    {
        _mdns = mdns;
        _ports = ports;
        _mobileSettings = mobileSettings;
        _logger = logger;
    }

    /// <summary>Loads the mobile settings and advertises when mDNS is enabled.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _mobileSettings.EnsureLoadedAsync().ConfigureAwait(false);
        lock (_lock) _running = true;
        _mobileSettings.Changed += OnSettingsChanged;
        Apply(_mobileSettings.Current.MdnsEnabled);
    }

    /// <summary>Stops following the settings and withdraws the advertisement.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _mobileSettings.Changed -= OnSettingsChanged;
        lock (_lock)
        {
            _running = false;
            _advertisement?.Dispose();
            _advertisement = null;
        }
        return Task.CompletedTask;
    }

    private void OnSettingsChanged(MobileSettings settings) => Apply(settings.MdnsEnabled);

    private void Apply(bool enabled)
    {
        lock (_lock)
        {
            if (!_running) return;
            if (enabled && _advertisement is null)
            {
                _advertisement = _mdns.Advertise(new MdnsAdvertisement(
                    Environment.MachineName,
                    ServiceType,
                    (ushort)_ports.WebConsolePort,
                    new Dictionary<string, string>()));
                _logger.LogInformation("Advertising {Service} as {Instance} on port {Port}",
                    ServiceType, Environment.MachineName, _ports.WebConsolePort);
            }
            else if (!enabled && _advertisement is not null)
            {
                _advertisement.Dispose();
                _advertisement = null;
                _logger.LogInformation("Stopped advertising {Service}", ServiceType);
            }
        }
    }
}
