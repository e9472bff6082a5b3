// Stand-in for Haukcode.StreamDeck's device models (the package is not served and the hardware can't be
// had here).
namespace Haukcode.StreamDeck.Models;

/// <summary>
/// The Stream Deck models the stand-in can simulate.
/// </summary>
public enum DeviceModel
{
    StreamDeckMini,
    StreamDeckOriginal,
    StreamDeckXL,
    StreamDeckPlus,
    StreamDeckPlusXL,
}
