// Stand-in for Haukcode.StreamDeck's IStreamDeckDevice (the package is not served and the hardware
// can't be had here): a connection to one Stream Deck, here a VirtualStreamDeck.
using Haukcode.StreamDeck.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Haukcode.StreamDeck;

/// <summary>
/// A connection to one Stream Deck: its shape, the images on its keys and LCD strip, and its input.
/// </summary>
public interface IStreamDeckDevice : IAsyncDisposable
{
    /// <summary>Connection changes, reported from <see cref="Start"/> on.</summary>
    IObservable<ConnectionState> Connection { get; }

    /// <summary>The down state of every key, reported whenever one changes.</summary>
    IObservable<bool[]> ButtonStates { get; }

    /// <summary>The pressed state of every encoder, reported whenever one changes.</summary>
    IObservable<bool[]> EncoderPresses { get; }

    /// <summary>Detents turned per encoder since the last report (positive = clockwise).</summary>
    IObservable<sbyte[]> EncoderRotations { get; }

    /// <summary>Model of the deck.</summary>
    DeviceModel Model { get; }

    /// <summary>Serial number of the deck.</summary>
    string SerialNumber { get; }

    /// <summary>Number of keys.</summary>
    int KeyCount { get; }

    /// <summary>Number of rotary encoders (0 without).</summary>
    int EncoderCount { get; }

    /// <summary>Width of the LCD strip in pixels (0 without).</summary>
    int LcdStripWidth { get; }

    /// <summary>Height of the LCD strip in pixels (0 without).</summary>
    int LcdStripHeight { get; }

    /// <summary>Width of a key image in pixels.</summary>
    int KeyImageWidth { get; }

    /// <summary>Height of a key image in pixels.</summary>
    int KeyImageHeight { get; }

    /// <summary>Whether the deck has a touch LCD strip.</summary>
    bool HasTouchDisplay { get; }

    /// <summary>Opens the connection; <see cref="Connection"/> then reports its state.</summary>
    void Start();

    /// <summary>Sets the backlight, 0-100 percent.</summary>
    Task SetBrightnessAsync(byte percent, CancellationToken cancellationToken = default);

    /// <summary>Shows <paramref name="image"/> on key <paramref name="keyIndex"/>.</summary>
    Task SetKeyImageAsync(int keyIndex, Image<Rgba32> image);

    /// <summary>Shows <paramref name="image"/> across the LCD strip.</summary>
    Task SetLcdImageAsync(Image<Rgba32> image);

    /// <summary>Clears every key and the LCD strip.</summary>
    Task ResetAsync();
}
