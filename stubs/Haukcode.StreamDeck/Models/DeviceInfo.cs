// Stand-in for Haukcode.StreamDeck's device catalog entry (the package is not served and the hardware
// can't be had here).
namespace Haukcode.StreamDeck.Models;

/// <summary>
/// The key grid and displays of one Stream Deck model.
/// </summary>
public sealed class DeviceInfo
{
    internal DeviceInfo(DeviceModel model, int columns, int rows, int keyImageSize,
        int encoderCount = 0, int lcdWidth = 0, int lcdHeight = 0)
    {
        Model = model;
        Columns = columns;
        Rows = rows;
        KeyImageSize = keyImageSize;
        EncoderCount = encoderCount;
        LcdWidth = lcdWidth;
        LcdHeight = lcdHeight;
    }

    /// <summary>The model described.</summary>
    public DeviceModel Model { get; }

    /// <summary>Keys per row.</summary>
    public int Columns { get; }

    /// <summary>Rows of keys.</summary>
    public int Rows { get; }

    internal int KeyCount => Columns * Rows;
    internal int KeyImageSize { get; }
    internal int EncoderCount { get; }
    internal int LcdWidth { get; }
    internal int LcdHeight { get; }
}
