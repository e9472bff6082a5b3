/*
 * Turns mDNS announcements of the Sonos service type into speaker-cache entries. EnsureBrowsing
 * registers one watch with the shared mDNS service. Each reported instance that has an IPv4
 * address is then probed on a background task. Dispose, which StopAsync also calls, removes the
 * watch. Starting the host does nothing, so browsing begins only on demand.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreLia.Io.Network.Mdns;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>
/// Finds Sonos players announced over mDNS (<c>_sonos._tcp</c>) through the shared
/// <see cref="IMdnsService"/> and adds them to the speaker cache by probing their IP. Browsing
/// starts when an endpoint asks for it and ends when the host stops.
/// </summary>
public sealed class MdnsDiscoveryService : IHostedService, INetworkSpeakerDiscovery, IDisposable
{
    public const string SonosServiceType = "_sonos._tcp";

    private readonly IMdnsService _mdns;
    private readonly NetworkSpeakerService _speakers;
    private readonly ILogger<MdnsDiscoveryService> _logger;
    /// <summary>
    /// Guards _watch and _stopped together, so checking for an existing watch and creating one
    /// happen as a single step.
    /// </summary>
    private readonly object _gate = new();
    private IDisposable? _watch;
    private bool _stopped;

    public MdnsDiscoveryService(IMdnsService mdns, NetworkSpeakerService speakers, ILogger<MdnsDiscoveryService> logger)
    {
        _mdns = mdns;
        _speakers = speakers;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public void EnsureBrowsing()
    {
        lock (_gate)
        {
            // Repeated calls do nothing while a watch exists. After Dispose no new watch is made,
            // so a request arriving after StopAsync cannot restart browsing.
            if (_watch is not null || _stopped) return;
            _watch = _mdns.Watch(SonosServiceType, OnInstance);
        }

        _logger.LogInformation("Browsing mDNS for Sonos players ({Type})", SonosServiceType);
    }

    private void OnInstance(MdnsServiceInstance instance)
    {
        // Only the first IPv4 address is probed; an instance announcing only IPv6 addresses is
        // ignored.
        var address = instance.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        if (address is null) return;

        // Runs without being awaited so the mDNS callback returns at once; a failed probe is
        // logged at debug level and dropped.
        _ = Task.Run(async () =>
        {
            try
            {
                await _speakers.DiscoverByIpAsync(address.ToString(), DiscoveryMethod.Mdns);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "mDNS Sonos probe of {Ip} failed", address);
            }
        });
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _stopped = true;
            _watch?.Dispose();
            _watch = null;
        }
    }
}
