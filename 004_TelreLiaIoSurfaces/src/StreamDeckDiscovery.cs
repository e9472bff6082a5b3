using Haukcode.StreamDeck;
using Haukcode.StreamDeck.Network;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Surfaces;

/// <summary>
/// What this process sees when it asks "which Stream Decks are plugged in?".
///
/// The native library talks to USB only — Ethernet and Wi-Fi Stream Decks are
/// discovered by the companion <c>Haukcode.StreamDeck.Network</c> package. We don't
/// open connections from here; the caller decides what to do with the descriptors
/// (open them, list them in a UI, log them).
/// </summary>
public sealed record DiscoveredSurface(
    string Transport,           // "usb" or "network"
    string Model,               // human-readable: "StreamDeckXL", "StreamDeckDock"
    string? Serial,             // device serial — network docks identify by host
    int KeyCount,               // number of keys (network docks: 0)
    string? Host,               // network only: IP address or hostname
    int? Port);                 // network only: TCP port

/// <summary>
/// Thin facade over <b>both</b> transports the Haukcode driver stack supports:
/// the native USB enumerator and the DNS-SD scan used to find network docks.
///
/// Network discovery is async because it has to wait for multicast responses
/// to come back; we cap that wait at the caller's chosen timeout so a quiet
/// network doesn't hang the surface bring-up.
/// </summary>
public static class StreamDeckDiscovery
{
    /// <summary>
    /// Returns every Stream Deck visible from this host: USB devices first,
    /// then any network docks (Ethernet and Wi-Fi) that answered the mDNS
    /// query within <paramref name="networkScanTime"/> (3 seconds by default).
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveredSurface>> DiscoverAsync(
        TimeSpan? networkScanTime = null,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        var results = new List<DiscoveredSurface>();

        // If enumeration throws partway, entries already added stay in the list and the network
        // scan still runs.
        try
        {
            foreach (var d in StreamDeckLocator.EnumerateUsb(logger))
            {
                results.Add(new DiscoveredSurface(
                    Transport: "usb",
                    Model: d.Model.ToString(),
                    Serial: d.SerialNumber,
                    KeyCount: d.KeyCount,
                    Host: null,
                    Port: null));
                // The record holds only plain values read from the device, so the device object is
                // disposed straight after reading and the caller opens its own connection.
                await d.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Stream Deck USB enumeration failed");
        }

        try
        {
            // A null timeout means three seconds.
            var scanTime = networkScanTime ?? TimeSpan.FromSeconds(3);
            var docks = await StreamDeckNetworkDiscovery.ResolveAsync(scanTime, ct);
            foreach (var dock in docks)
            {
                results.Add(new DiscoveredSurface(
                    Transport: "network",
                    Model: dock.Name,
                    Serial: null,
                    KeyCount: 0,
                    Host: dock.Host,
                    Port: dock.PrimaryPort));
            }
        }
        catch (Exception ex)
        {
            // The catch also takes OperationCanceledException from ct, so a cancelled scan returns
            // the USB results instead of throwing.
            logger?.LogWarning(ex, "Stream Deck network discovery failed");
        }

        // This is empty when both paths fail or find nothing. Discovery errors are logged, not
        // rethrown.
        return results;
    }
}
