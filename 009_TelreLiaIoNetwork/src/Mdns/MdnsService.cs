/*
 * Runs one shared mDNS listener on demand and routes its traffic to any number of subscribers and
 * advertisers. Watch, Advertise and Query record their request under _lock and call
 * KickListenerLocked, which queues StartListener on the thread pool; once the MulticastService and
 * ServiceDiscovery exist, StartListener replays queries for every watch and publishes every
 * pending advertisement. Discovered instances flow through OnServiceInstanceDiscovered, which
 * parses the records into an MdnsServiceInstance and hands it to each watch whose type matches. A
 * timer re-queries watched types while any watch exists, and TearDown withdraws everything and
 * stops the listener for good.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using TelreLia.Io;
using Makaretu.Dns;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Network.Mdns;

/// <summary>
///     Shared mDNS/DNS-SD service built on Makaretu.Dns (MulticastService + ServiceDiscovery).
///     <para>
///         One listener instance serves every caller: watchers are filtered by service type,
///         advertisements are multiplexed as additional service profiles. The listener is kept
///         off the start path — it spins up lazily the first time something actually uses mDNS —
///         so hosts that never touch it never touch UDP 5353.
///     </para>
/// </summary>
public sealed class MdnsService : IMdnsService, IHostedService, IDisposable
{
    // Watched service types are re-queried on this period, so peers that briefly stop
    // announcing are picked up again. One query per watched type.
    internal static readonly TimeSpan WatchRequeryPeriod = TimeSpan.FromMinutes(5);

    private readonly ILogger<MdnsService> _logger;
    /// <summary>
    /// Guards every mutable field below; the listener objects, lists, timer and flags are read or
    /// changed only while holding it, whether from callers, the timer, the pool thread or discovery
    /// events.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Watches and advertisements stay here until their handle is disposed, so a listener that
    /// starts later, or is retried after a failed start, can replay them.
    /// </summary>
    private readonly List<WatchHandle> _watches = new();
    private readonly List<AdvertiseHandle> _ads = new();
    /// <summary>
    /// Null until StartListener succeeds, and null again after a failed start or TearDown.
    /// </summary>
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    private Timer? _requeryTimer;
    /// <summary>
    /// Start-once latch: set when a start is queued, cleared on a failed start or by TearDown so a
    /// later call may try again.
    /// </summary>
    private bool _startRequested;
    /// <summary>
    /// Set by TearDown and never cleared, so after teardown no call starts the listener or the
    /// requery timer again.
    /// </summary>
    private bool _stopping;

    public MdnsService(ILogger<MdnsService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    ///     Test hook: when true, nothing in this service touches a NIC (no multicast listener,
    ///     no requery timer). Set before the first Watch/Advertise call.
    /// </summary>
    internal bool SuppressNetworkForTests { get; set; }

    public bool IsListenerRunning
    {
        get
        {
            lock (_lock)
            {
                // True only after StartListener has finished successfully, not while a start is
                // merely queued.
                return _mdns is not null;
            }
        }
    }

    /// <summary>Snapshot of the currently watched service types (test-only).</summary>
    internal IReadOnlyList<string> WatchedServiceTypes
    {
        get
        {
            lock (_lock)
            {
                // Several watches may share a type; entries differing only in letter case collapse
                // to one.
                return _watches.Select(w => w.ServiceType).Distinct(StringComparer.OrdinalIgnoreCase)
                               .ToArray();
            }
        }
    }

    /// <summary>Snapshot of published instances, excluding disposed ones (test-only).</summary>
    internal int AdvertisementCount
    {
        get
        {
            lock (_lock)
            {
                // A handle marks itself disposed before taking the lock to remove itself, so one
                // caught in that window is excluded here.
                return _ads.Count(a => !a.IsDisposed);
            }
        }
    }

    /// <summary>No eager network work on boot — the listener is lazy.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Dispose runs the same teardown; a second run finds both lists empty and both listener
        // objects null, so it releases nothing more.
        TearDown();
        return Task.CompletedTask;
    }

    public IDisposable Watch(string serviceType, Action<MdnsServiceInstance> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // A type of ".local" alone normalizes to an empty string and is rejected here.
        var normalized = NormalizeServiceType(serviceType);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ArgumentException("Service type is required.", nameof(serviceType));
        }

        var handle = new WatchHandle(this, normalized, handler);
        lock (_lock)
        {
            _watches.Add(handle);
            // On the first call this only queues the start; StartListener blocks on _lock until
            // this method returns, so it finds this watch in _watches and queries for it.
            KickListenerLocked();
            if (_sd is not null)
            {
                TryQueryLocked(normalized);
            }

            EnsureRequeryTimerLocked();
        }

        return handle;
    }

    public IDisposable Advertise(MdnsAdvertisement advertisement)
    {
        ArgumentNullException.ThrowIfNull(advertisement);
        if (string.IsNullOrWhiteSpace(advertisement.InstanceName))
        {
            throw new ArgumentException("Instance name is required.", nameof(advertisement));
        }

        if (string.IsNullOrWhiteSpace(advertisement.ServiceType))
        {
            throw new ArgumentException("Service type is required.", nameof(advertisement));
        }

        // The record copy carries the normalized type, so a caller's ".local" suffix never reaches
        // the ServiceProfile.
        var normalized = advertisement with { ServiceType = NormalizeServiceType(advertisement.ServiceType) };
        var handle = new AdvertiseHandle(this, normalized);
        lock (_lock)
        {
            _ads.Add(handle);
            KickListenerLocked();
            if (_sd is not null)
            {
                ApplyAdvertiseLocked(handle);
            }
        }

        return handle;
    }

    public void Query(string serviceType)
    {
        var normalized = NormalizeServiceType(serviceType);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // Unlike Watch, an empty type is silently ignored here.
            return;
        }

        lock (_lock)
        {
            // This can start the listener, which then stays up; if it is not yet running the query
            // is dropped, since Query leaves nothing in _watches for StartListener to replay.
            KickListenerLocked();
            if (_sd is not null)
            {
                TryQueryLocked(normalized);
            }
        }
    }

    /// <summary>
    ///     "_sendspin-server._tcp" or "_sendspin-server._tcp.local" → the canonical multicast
    ///     form ("_sendspin-server._tcp").
    /// </summary>
    internal static string NormalizeServiceType(string serviceType)
    {
        // Example: " _x._tcp.local. " trims to "_x._tcp.local", the ".local" cut leaves "_x._tcp",
        // and the final TrimEnd removes any dots left over from a form like "_x._tcp..local".
        var t = serviceType.Trim().TrimEnd('.');
        if (t.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            t = t[..^".local".Length].TrimEnd('.');
        }

        return t;
    }

    /// <summary>
    ///     Assemble an instance from one announcement's records (A, SRV and TXT).
    /// </summary>
    internal static MdnsServiceInstance? TryParseInstance(string instanceName, string matchedType,
        IEnumerable<ResourceRecord> records)
    {
        // Materialized once because the records are scanned three times below.
        var recs = records as ResourceRecord[] ?? records.ToArray();
        // Only A records supply addresses; an announcement without one yields null, so watchers
        // never receive an instance with no address.
        var addresses = recs.OfType<ARecord>().Select(r => r.Address).Distinct().ToArray();
        if (addresses.Length == 0)
        {
            return null;
        }

        var srv = recs.OfType<SRVRecord>().FirstOrDefault();
        // Without an SRV record the instance still parses, with port 0 and an empty host.
        var port = srv?.Port ?? 0;
        var host = srv?.Target?.ToString() ?? string.Empty;

        // canonical instance label, without the ".<type>.local" suffix; the name arrives in escaped
        // text form (a space as \032), so it is parsed back into labels
        var instanceLabel = new DomainName(instanceName).Labels[0];

        // Each TXT string splits at its first '=' only, so "path=/a=b" gives key "path" and value
        // "/a=b"; strings without '=' are dropped, a repeated key (in any letter case) keeps its
        // first value, and a record whose Strings throws contributes nothing.
        var properties = recs.OfType<TXTRecord>()
                             .SelectMany(t =>
                             {
                                 try
                                 {
                                     return t.Strings ?? [];
                                 }
                                 catch
                                 {
                                     return [];
                                 }
                             })
                             .Select(s => s.Split('=', 2))
                             .Where(parts => parts.Length == 2)
                             .GroupBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
                             .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);

        return new MdnsServiceInstance(matchedType, instanceLabel, host, addresses, port, properties);
    }

    /// <summary>
    ///     Start the shared multicast listener (if not already running and if there is someone
    ///     to serve). Runs on a background thread: binding UDP 5353 and joining the multicast
    ///     group can stall, and callers must not wait on that. Race-safe via the start-once
    ///     latch; a failed start clears the latch so the next caller retries. Caller holds _lock.
    /// </summary>
    private void KickListenerLocked()
    {
        // While a start is queued or running, and after a success, nothing more is scheduled.
        if (SuppressNetworkForTests || _stopping || _startRequested)
        {
            return;
        }

        _startRequested = true;
        // Fire-and-forget: StartListener catches and logs its own failures.
        _ = Task.Run(StartListener);
    }

    private void StartListener()
    {
        lock (_lock)
        {
            // Teardown may have run, or an earlier start succeeded, between queuing this start and
            // acquiring the lock.
            if (_stopping || _mdns is not null)
            {
                return;
            }

            if (SuppressNetworkForTests)
            {
                return; // stand down: a test toggled suppression while we waited to bind
            }

            try
            {
                _mdns = new MulticastService();
                _sd = new ServiceDiscovery(_mdns);
                // The handler is attached before Start so announcements arriving right after
                // startup are not lost.
                _sd.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
                _mdns.Start();

                // Replays what accumulated while the listener was down, since Watch, Advertise and
                // Query skip their network calls while _sd is null.
                foreach (var w in _watches)
                {
                    TryQueryLocked(w.ServiceType);
                }

                foreach (var ad in _ads)
                {
                    if (!ad.IsDisposed)
                    {
                        ApplyAdvertiseLocked(ad);
                    }
                }

                // Usually a no-op because Watch already created the timer; it creates one only
                // when watches exist and none is running.
                EnsureRequeryTimerLocked();
                _logger.LogInformation("Shared mDNS listener started");
            }
            catch (Exception e)
            {
                // Clearing both objects keeps IsListenerRunning false and lets the next Watch,
                // Advertise or Query queue another attempt; queued watches and ads remain for it.
                _startRequested = false; // allow a later retry
                _sd = null;
                _mdns = null;
                _logger.LogWarning(e,
                    "mDNS listener failed to start (multicast may not be available on this network)");
            }
        }
    }

    private void ApplyAdvertiseLocked(AdvertiseHandle handle)
    {
        // Handles disposed while the start was pending are skipped.
        if (_sd is null || handle.IsDisposed)
        {
            return;
        }

        try
        {
            var profile = new ServiceProfile(handle.Advertisement.InstanceName,
                handle.Advertisement.ServiceType, handle.Advertisement.Port);
            foreach (var (key, value) in handle.Advertisement.Properties)
            {
                // Null property values are published as empty strings.
                profile.AddProperty(key, value ?? "");
            }

            // Kept on the handle so RemoveAdvertise and TearDown can later withdraw exactly this
            // profile.
            handle.Profile = profile;
            _sd.Advertise(profile);

            // Explicit unsolicited announcement right after advertising.
            _sd.Announce(profile);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "mDNS advertise failed for {Instance}.{Type}",
                handle.Advertisement.InstanceName, handle.Advertisement.ServiceType);
        }
    }

    private void TryQueryLocked(string serviceType)
    {
        if (_sd is null)
        {
            return;
        }

        try
        {
            // Failures are logged at debug level and never reach the caller.
            _sd.QueryServiceInstances(serviceType);
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "mDNS query failed for {Type}", serviceType);
        }
    }

    // First tick only after one period: Watch() and the listener start already queried on subscribe.
    private void EnsureRequeryTimerLocked()
    {
        if (SuppressNetworkForTests || _stopping)
        {
            return;
        }

        if (_watches.Count == 0)
        {
            return;
        }

        // The ??= keeps at most one timer; it fires first after one period, then every period on a
        // pool thread.
        _requeryTimer ??= new Timer(_ => RequeryWatches(), null, WatchRequeryPeriod, WatchRequeryPeriod);
    }

    private void StopRequeryTimerIfIdleLocked()
    {
        if (_watches.Count > 0)
        {
            return;
        }

        // Disposed when the last watch goes, so no periodic queries run with nobody listening; the
        // next Watch creates a fresh timer.
        _requeryTimer?.Dispose();
        _requeryTimer = null;
    }

    private void RequeryWatches()
    {
        string[] types;
        lock (_lock)
        {
            // A tick arriving before the listener runs or after teardown does nothing.
            if (_stopping || _sd is null)
            {
                return;
            }

            types = _watches.Select(w => w.ServiceType).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // The lock is retaken per type so Watch or Dispose calls can interleave; the array is a
        // snapshot, so a type unwatched mid-loop is still queried this round.
        foreach (var type in types)
        {
            lock (_lock)
            {
                TryQueryLocked(type);
            }
        }
    }

    private void OnServiceInstanceDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        try
        {
            var instance = e.ServiceInstanceName.ToString();
            // Records may arrive in either section, so both are searched together.
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords);

            WatchHandle[] snapshot;
            lock (_lock)
            {
                // Handlers run on a copy, outside the lock; a watch disposed after the copy can
                // still receive this one event.
                snapshot = _watches.ToArray();
            }

            foreach (var watch in snapshot)
            {
                // Matching is a case-insensitive substring test on the full name text, e.g.
                // "Kitchen._x._tcp.local" matches a watch on "_x._tcp".
                if (!instance.Contains(watch.ServiceType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Parsed per watch because the result carries that watch's own type string.
                var parsed = TryParseInstance(instance, watch.ServiceType, records);
                if (parsed is null)
                {
                    continue;
                }

                // An instance with no IPv4 address among its addresses is skipped.
                if (parsed.Addresses.All(a => a.AddressFamily != AddressFamily.InterNetwork))
                {
                    continue;
                }

                try
                {
                    // A throwing handler is logged and does not stop delivery to the remaining
                    // watches.
                    watch.Handler(parsed);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "mDNS watch handler failed for {Type}", watch.ServiceType);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure drops just this announcement; no exception escapes back into the
            // discovery event.
            _logger.LogDebug(ex, "mDNS announcement ignored");
        }
    }

    private void RemoveWatch(WatchHandle handle)
    {
        lock (_lock)
        {
            // Removal is by reference, so another watch on the same type keeps its own entry.
            _watches.Remove(handle);
            StopRequeryTimerIfIdleLocked();
        }
    }

    private void RemoveAdvertise(AdvertiseHandle handle)
    {
        lock (_lock)
        {
            _ads.Remove(handle);
            if (handle.Profile is null || _sd is null)
            {
                // Not yet applied to the live discovery (listener still starting) — nothing to unadvertise.
                return;
            }

            try
            {
                _sd.Unadvertise(handle.Profile);
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "mDNS unadvertise failed");
            }

            // Cleared so the handle no longer refers to a profile that is no longer advertised.
            handle.Profile = null;
        }
    }

    private void TearDown()
    {
        lock (_lock)
        {
            // Set first so a StartListener still waiting for the lock, or a later timer tick,
            // backs off.
            _stopping = true;
            _requeryTimer?.Dispose();
            _requeryTimer = null;
            foreach (var ad in _ads.ToArray())
            {
                if (ad.Profile is not null && _sd is not null)
                {
                    try
                    {
                        _sd.Unadvertise(ad.Profile);
                    }
                    catch (Exception e)
                    {
                        _logger.LogDebug(e, "mDNS unadvertise failed during teardown");
                    }
                }

                ad.Profile = null; // sever the handle from the old discovery either way
            }

            // With the lists emptied, later handle disposals find nothing to remove.
            _ads.Clear();
            _watches.Clear();
            if (_sd is not null)
            {
                // Detached before disposal so later discovery events no longer reach any watch.
                _sd.ServiceInstanceDiscovered -= OnServiceInstanceDiscovered;
                try
                {
                    _sd.Dispose();
                }
                catch (Exception e)
                {
                    _logger.LogDebug(e, "mDNS ServiceDiscovery dispose failed");
                }

                _sd = null;
            }

            try
            {
                _mdns?.Stop();
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "mDNS listener stop failed");
            }

            _mdns = null;
            // Reset for consistency, but _stopping still blocks any new start.
            _startRequested = false;
        }
    }

    public void Dispose()
    {
        TearDown();
    }

    private sealed class WatchHandle : IDisposable
    {
        private readonly MdnsService _owner;
        private int _disposed;

        public WatchHandle(MdnsService owner, string serviceType, Action<MdnsServiceInstance> handler)
        {
            _owner = owner;
            ServiceType  = serviceType;
            Handler = handler;
        }

        public string ServiceType { get; }

        public Action<MdnsServiceInstance> Handler { get; }

        public void Dispose()
        {
            // Exchange lets only the first Dispose, even among racing threads, remove the watch.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _owner.RemoveWatch(this);
        }
    }

    private sealed class AdvertiseHandle : IDisposable
    {
        private readonly MdnsService _owner;
        private int _disposed;

        public AdvertiseHandle(MdnsService owner, MdnsAdvertisement advertisement)
        {
            _owner = owner;
            Advertisement = advertisement;
        }

        public MdnsAdvertisement Advertisement { get; }

        public ServiceProfile? Profile { get; set; }

        /// <summary>
        /// Read with Volatile because disposal can happen on another thread while code holding
        /// _lock checks this flag.
        /// </summary>
        public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _owner.RemoveAdvertise(this);
        }
    }
}
