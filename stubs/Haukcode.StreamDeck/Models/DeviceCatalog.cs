// Stand-in for Haukcode.StreamDeck's DeviceCatalog (the package is not served and the hardware can't be
// had here).
namespace Haukcode.StreamDeck.Models;

/// <summary>
/// The shape of every known model.
/// </summary>
public static class DeviceCatalog
{
    /// <summary>One entry per model.</summary>
    public static IReadOnlyList<DeviceInfo> All { get; } =
    [
        new(DeviceModel.StreamDeckMini, 3, 2, 80),
        new(DeviceModel.StreamDeckOriginal, 5, 3, 72),
        new(DeviceModel.StreamDeckXL, 8, 4, 96),
        new(DeviceModel.StreamDeckPlus, 4, 2, 120, encoderCount: 4, lcdWidth: 800, lcdHeight: 100),
        new(DeviceModel.StreamDeckPlusXL, 9, 4, 96, encoderCount: 6, lcdWidth: 1200, lcdHeight: 100),
    ];

    internal static DeviceInfo Get(DeviceModel model) => All.First(d => d.Model == model);
}
