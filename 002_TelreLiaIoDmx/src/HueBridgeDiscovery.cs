using System.Net.Sockets;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Discovers Hue bridges on the LAN via mDNS/DNS-SD (service type
/// <c>_hue._tcp.local</c>). Actively queries the network and collects
/// responses for the given timeout; safe to cancel mid-scan.
/// </summary>
public static class HueBridgeDiscovery
{
    private const string ServiceType = "_hue._tcp";

    /// <summary>
    /// Active mDNS probe for Hue bridges. Returns every responder found within
    /// the timeout window.
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveredHueBridge>> DiscoverAsync(
        TimeSpan timeout,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        CancellationToken ct = default)
    {
        var found = new System.Collections.Concurrent.ConcurrentDictionary<string, DiscoveredHueBridge>();

        using var mdns = new MulticastService();
        using var sd = new ServiceDiscovery(mdns);

        sd.ServiceInstanceDiscovered += (_, e) =>
        {
            // Filtered by service type because ServiceDiscovery can report instances of other
            // services answering on the same multicast group.
            var name = e.ServiceInstanceName.ToString()!;
            if (!name.Contains(ServiceType, StringComparison.OrdinalIgnoreCase)) return;

            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToArray();

            var ip = records
                .OfType<ARecord>()
                .Select(r => r.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            // Only IPv4 A records are used; a responder with just AAAA records is skipped.
            if (ip is null) return;

            // id stays null when the TXT records carry no bridgeid entry; Split with a count of 2
            // keeps any '=' inside the value.
            var id = records
                .OfType<TXTRecord>()
                .SelectMany(t => t.Strings)
                .Select(s => s.Split('=', 2))
                .Where(parts => parts.Length == 2 && parts[0].Equals("bridgeid", StringComparison.OrdinalIgnoreCase))
                .Select(parts => parts[1])
                .FirstOrDefault();

            var label = name.Split('.')[0]; // hue-<bridgeid>
            // Keyed by IP, so repeated answers from one bridge collapse into a single entry and
            // the last one seen wins.
            found[ip.ToString()] = new DiscoveredHueBridge(ip.ToString(), id, label);
        };

        try
        {
            mdns.Start();
            sd.QueryServiceInstances(ServiceType);
            // Results are gathered for the whole timeout; cancellation ends the wait early but
            // keeps whatever was found.
            await Task.Delay(timeout, ct);
        }
        catch (OperationCanceledException)
        {
            // expected on timeout/cancel; return whatever we have
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Hue mDNS discovery failed (multicast may be unavailable)");
        }
        finally
        {
            // Stop errors are swallowed so cleanup cannot mask the results or the earlier
            // exception.
            try { mdns.Stop(); } catch { }
        }

        // The handler may still fire until disposal; the concurrent dictionary lets this snapshot
        // run safely alongside it. Sorting is ordinal on the IP string, not numeric.
        return found.Values.OrderBy(b => b.Ip).ToList();
    }
}
