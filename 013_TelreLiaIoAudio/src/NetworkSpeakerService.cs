using System.Collections.Concurrent;
using System.Net;
using TelreLia.Io.Audio.Sonos;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio;

/// <summary>
/// Orchestrator for network speakers. Aggregates providers, caches discovery results
/// (so subsequent commands can be routed by id without re-discovering), and exposes the
/// control surface that API endpoints consume.
/// </summary>
public sealed class NetworkSpeakerService
{
    private readonly IReadOnlyList<INetworkSpeakerProvider> _providers;
    /// <summary>
    /// Keyed by speaker id with ordinal, case-sensitive comparison; every control command is routed
    /// through this cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, NetworkSpeaker> _byId = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _lastHttpProbeTicks = new(StringComparer.Ordinal);
    private readonly object _probeGate = new();
    private readonly ILogger<NetworkSpeakerService> _logger;

    public string PublicBaseUrl { get; }

    public NetworkSpeakerService(
        IEnumerable<INetworkSpeakerProvider> providers,
        string publicBaseUrl,
        ILogger<NetworkSpeakerService> logger)
    {
        // Providers are materialised once so the injected sequence is not re-enumerated on each
        // scan or lookup.
        _providers = providers.ToList();
        _logger = logger;
        PublicBaseUrl = publicBaseUrl.TrimEnd('/');
    }

    public async Task<IReadOnlyList<NetworkSpeaker>> ScanAsync(CancellationToken ct)
    {
        // Providers discover in parallel. A provider that throws is logged and contributes an
        // empty list, so one failure never fails the scan. Cancellation is caught the same way and
        // yields an empty list, not an exception.
        var tasks = _providers.Select(async p =>
        {
            try { return await p.DiscoverAsync(ct); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Network speaker discovery failed for provider {Provider}", p.ProviderType);
                return (IReadOnlyList<NetworkSpeaker>)Array.Empty<NetworkSpeaker>();
            }
        });

        var results = await Task.WhenAll(tasks);
        var all = results.SelectMany(r => r).ToList();

        // The cache is replaced only when something was found. A scan that finds nothing,
        // including one where every provider failed, keeps the previous entries so known ids still
        // route.
        if (all.Count > 0)
        {
            // Speakers missing from this scan are dropped. If two providers report the same id,
            // the later one in the list wins.
            _byId.Clear();
            foreach (var s in all) _byId[s.Id] = s;
        }

        _logger.LogInformation("Network speaker scan complete: {Count} discovered", all.Count);
        return all;
    }

    public IReadOnlyList<NetworkSpeaker> GetCached() => _byId.Values.ToList();

    /// <summary>
    /// Look up a cached speaker by IP address (matches /overview entries by IP). Used by the
    /// API to enrich probed entries with a stable id + name when the speaker is in our cache.
    /// </summary>
    internal NetworkSpeaker? TryGetByIp(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return null;
        // Linear scan that returns the first speaker with this IP. The case-insensitive compare
        // lets IPv6 text in a different case still match.
        foreach (var s in _byId.Values)
        {
            if (string.Equals(s.IpAddress, ip, StringComparison.OrdinalIgnoreCase)) return s;
        }
        return null;
    }

    /// <summary>Add a freshly discovered speaker to the cache without re-running the SSDP scan.</summary>
    internal void CacheSpeaker(NetworkSpeaker speaker)
    {
        _byId[speaker.Id] = speaker;
    }

    /// <summary>
    /// Cooldown between probes of an IP we don't have in cache. Each entry below tracks
    /// the last time we attempted a <c>device_description.xml</c> fetch against a given
    /// IP, so the periodic /overview poll doesn't hammer the same non-Sonos device every
    /// few seconds. 5 minutes is generous given the parent list only changes when network
    /// occupants come and go.
    /// </summary>
    internal static readonly TimeSpan HttpProbeCooldown = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns true if the given IP should be probed (and, if so, records the probe time).
    /// Skips when the IP is already in the supplied cache, or was probed within the cooldown.
    /// Pure decision + state update — no I/O — so it's testable in isolation.
    /// </summary>
    internal static bool ShouldHttpProbe(
        string ip,
        IReadOnlyList<NetworkSpeaker> cached,
        ConcurrentDictionary<string, long> lastProbeTicks,
        long nowTicks)
    {
        // Blank IPs and IPs already in the cache return false without touching the cooldown map.
        if (string.IsNullOrWhiteSpace(ip)) return false;
        for (int i = 0; i < cached.Count; i++)
            if (string.Equals(cached[i].IpAddress, ip, StringComparison.OrdinalIgnoreCase)) return false;
        // Ticks are 100 ns units, so the 5-minute cooldown is 3,000,000,000 ticks. A probe at tick
        // T blocks that IP until T + 3,000,000,000.
        if (lastProbeTicks.TryGetValue(ip, out var previous) && (nowTicks - previous) < HttpProbeCooldown.Ticks)
            return false;

        // Recorded before any probe runs, so a failed or slow probe still starts the cooldown.
        lastProbeTicks[ip] = nowTicks;
        return true;
    }

    /// <summary>
    /// Probe a single IP for a UPnP speaker — skips SSDP entirely. Uses cooldown +
    /// per-IP gating so the /overview poll can call this every tick without spamming
    /// devices that aren't speakers.
    /// </summary>
    public async Task<NetworkSpeaker?> DiscoverByIpAsync(
        string ip,
        DiscoveryMethod discoveredVia = DiscoveryMethod.DirectIp,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ip)) return null;
        ip = ip.Trim();

        // Single critical section: cache check + cooldown check + cooldown update.
        // Without this the first tick wins the gate with a flood of parallel probes
        // against every IP in /overview before any probe has had a chance to time out.
        lock (_probeGate)
        {
            var existing = TryGetByIp(ip);
            // A cache hit returns without probing and without starting a cooldown.
            if (existing is not null) return existing;

            if (!ShouldHttpProbe(ip, GetCached(), _lastHttpProbeTicks, DateTime.UtcNow.Ticks))
                return null;
        }

        // The probe runs outside the lock so a slow device cannot block other callers. The
        // cooldown entry already recorded keeps parallel ticks off this IP. That entry is also
        // recorded when no SonosProvider exists, so the warning below appears at most once per IP
        // per cooldown.
        var sonos = _providers.OfType<SonosProvider>().FirstOrDefault();
        if (sonos is null)
        {
            _logger.LogWarning("No SonosProvider registered; discover-by-ip not available");
            return null;
        }

        var speaker = await sonos.DiscoverByIpAsync(ip, SonosSoapClient.DefaultPort, discoveredVia, ct);
        if (speaker is not null)
        {
            // Added by id without clearing the cache. The next non-empty ScanAsync replaces the
            // cache wholesale and can drop this entry.
            _byId[speaker.Id] = speaker;
            _logger.LogInformation(
                "{Via} discovery found {Name} at {Ip}", discoveredVia, speaker.Name, ip);
        }
        return speaker;
    }

    /// <summary>
    /// When this returns false, speaker is null despite its non-nullable type.
    /// </summary>
    public bool TryGet(string id, out NetworkSpeaker speaker) => _byId.TryGetValue(id, out speaker!);

    public async Task<NetworkSpeakerState> GetStateAsync(string id, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        return await provider.GetStateAsync(speaker, ct);
    }

    public async Task PlayLibraryAudioAsync(
        string id, Guid audioFileId, NetworkSpeakerPlayOptions options, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        // The speaker is handed this URL to fetch, so PublicBaseUrl has to be reachable from the
        // speaker's network.
        var url = $"{PublicBaseUrl}/api/v1/audio/library/{audioFileId}/stream";
        await provider.PlayUrlAsync(speaker, url, options, ct);
    }

    public async Task PlayUrlAsync(string id, string url, NetworkSpeakerPlayOptions options, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        await provider.PlayUrlAsync(speaker, url, options, ct);
    }

    public async Task StopAsync(string id, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        await provider.StopAsync(speaker, ct);
    }

    public async Task PauseAsync(string id, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        await provider.PauseAsync(speaker, ct);
    }

    public async Task ResumeAsync(string id, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        await provider.ResumeAsync(speaker, ct);
    }

    public async Task SetVolumeAsync(string id, float volume, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        await provider.SetVolumeAsync(speaker, volume, ct);
    }

    public async Task SetMuteAsync(string id, bool mute, CancellationToken ct)
    {
        var (speaker, provider) = ResolveOrThrow(id);
        await provider.SetMuteAsync(speaker, mute, ct);
    }

    private (NetworkSpeaker Speaker, INetworkSpeakerProvider Provider) ResolveOrThrow(string id)
    {
        // Only cached ids are accepted. An id becomes usable only after ScanAsync,
        // DiscoverByIpAsync or CacheSpeaker has stored it.
        if (!_byId.TryGetValue(id, out var speaker))
            throw new KeyNotFoundException(
                $"Network speaker '{id}' is not in the discovery cache. Call /api/network-speakers/scan to refresh.");

        // Exact ordinal match on ProviderType; if two providers share a type, the first registered
        // wins.
        var provider = _providers.FirstOrDefault(p => string.Equals(p.ProviderType, speaker.ProviderType, StringComparison.Ordinal));
        if (provider is null)
            throw new InvalidOperationException($"No provider registered for type '{speaker.ProviderType}'.");
        return (speaker, provider);
    }

    /// <summary>
    /// Default public base URL: pick the first operational non-loopback IPv4 address, port from caller.
    /// </summary>
    public static string DetectPublicBaseUrl(int port)
    {
        // With no LAN address found this falls back to loopback, which only clients on this host
        // can reach.
        var ip = TryDetectLanIPv4() ?? "127.0.0.1";
        return $"http://{ip}:{port}";
    }

    public static string? TryDetectLanIPv4()
    {
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            // Interfaces are taken in enumeration order, and the first address that passes every
            // filter wins.
            if (LooksVirtual(ni.Name)) continue;

            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ua.Address)) continue;
                var bytes = ua.Address.GetAddressBytes();
                if (bytes[0] == 169 && bytes[1] == 254) continue;
                return ua.Address.ToString();
            }
        }
        return null;
    }

    private static bool LooksVirtual(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var n = name.ToLowerInvariant();
        // Prefixes of container bridge, virtual-ethernet, tunnel and VM host-only interfaces,
        // compared after lower-casing. Any other name starting with these letters is skipped too.
        return n.StartsWith("docker") || n.StartsWith("br-") || n.StartsWith("veth") ||
               n.StartsWith("tun") || n.StartsWith("tap") || n.StartsWith("wg") ||
               n.StartsWith("zerotier") || n.StartsWith("vboxnet");
    }
}
