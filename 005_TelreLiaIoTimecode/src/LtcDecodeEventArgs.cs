namespace TelreLia.Io.Timecode;

using TelreLia.Core.Timecode;

/// <summary>
/// One LTC frame decoded by <see cref="LtcDecoder"/>.
/// </summary>
public class LtcDecodeEventArgs : EventArgs
{
    /// <summary>The timecode carried in the frame's BCD fields.</summary>
    public Timecode Timecode { get; init; }

    /// <summary>The frame rate, from the drop-frame flag and the measured frame period.</summary>
    public FrameRate FrameRate { get; init; } = FrameRate.Fps25;
}
