// Stand-in for Haukcode.StreamDeck's ConnectionState (the package is not served and the hardware can't
// be had here).
namespace Haukcode.StreamDeck;

/// <summary>
/// Whether a device object currently reaches its Stream Deck.
/// </summary>
public enum ConnectionState
{
    /// <summary>The deck is reachable; images can be sent and input arrives.</summary>
    Connected,

    /// <summary>The deck is unplugged or unreachable.</summary>
    Disconnected,
}
