// Stand-in for Haukcode.StreamDeck's StreamDeckLocator (the package is not served and the hardware can't
// be had here): enumerates the decks on the virtual USB ports.
using Microsoft.Extensions.Logging;

namespace Haukcode.StreamDeck;

/// <summary>
/// Finds Stream Decks attached over USB.
/// </summary>
public static class StreamDeckLocator
{
    /// <summary>
    /// A new, not yet started device object for every deck on USB; the caller disposes the ones it
    /// does not keep.
    /// </summary>
    public static IEnumerable<IStreamDeckDevice> EnumerateUsb(ILogger? logger)
    {
        var decks = VirtualStreamDeck.UsbDecks;
        logger?.LogDebug("Stream Deck USB enumeration found {Count} device(s)", decks.Count);
        foreach (var deck in decks)
        {
            var serial = deck.SerialNumber;
            yield return new StreamDeckDevice(
                () => VirtualStreamDeck.UsbDecks.FirstOrDefault(d => d.SerialNumber == serial), deck);
        }
    }
}
