namespace TelreLia.Io.Network.Mdns;

/// <summary>
///     Process-wide mDNS/DNS-SD service backed by Makaretu.Dns. A single shared multicast
///     listener (MulticastService + ServiceDiscovery) covers everything a host wants to find
///     or announce. The listener is started lazily, on the first Watch/Advertise/Query, so a
///     host that never asks for mDNS never listens.
/// </summary>
public interface IMdnsService
{
    /// <summary>True once something has asked for mDNS and the shared listener is running.</summary>
    bool IsListenerRunning { get; }

    /// <summary>
    ///     Subscribe to instances of a DNS-SD service type (e.g. "_sendspin-server._tcp" or
    ///     "_sendspin-server._tcp.local"). The handler is invoked on discovery and on each
    ///     periodic re-query while the subscription is alive; dispose the returned handle to
    ///     stop watching. A query is fired immediately, so listen as early as possible to
    ///     learn about already-present services.
    /// </summary>
    IDisposable Watch(string serviceType, Action<MdnsServiceInstance> handler);

    /// <summary>
    ///     Publish an instance of a DNS-SD service through the shared listener (multiplexed,
    ///     so it coexists with every other advertisement on the host). Dispose to unadvertise.
    /// </summary>
    IDisposable Advertise(MdnsAdvertisement advertisement);

    /// <summary>Fire a one-shot query for a service type without subscribing.</summary>
    void Query(string serviceType);
}
