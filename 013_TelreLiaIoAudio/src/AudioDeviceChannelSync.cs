using System;

namespace TelreLia.Io.Audio;

public static class AudioDeviceChannelSync
{
    /// <summary>
    /// After rescan, retarget the admin output-channel selector.
    /// If the saved index is out of range for the new device, or equals the previous device max,
    /// fall back to the new device max.
    /// </summary>
    public static int AfterRescan(int current, int previousMax, int nextMax)
    {
        // When the new device reports no channels, the current pick is kept but never drops below
        // 1.
        if (nextMax < 1) return Math.Max(1, current);
        if (current < 1 || current > nextMax) return nextMax;
        // A pick at the old top follows the new top. Example: current 8, previous max 8, next max
        // 16 gives 16.
        if (current == previousMax) return nextMax;
        return current;
    }
}
