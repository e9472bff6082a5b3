namespace TelreLia.Core.Timecode;

/// <summary>
/// A timecode frame rate: the nominal frame count per second used for labels, whether
/// drop-frame numbering applies, and the real rate in frames per second.
/// </summary>
public sealed record FrameRate
{
    /// <summary>Nominal frames per second used for labels (30 for 29.97 drop-frame).</summary>
    public int FramesPerSecond { get; init; }

    /// <summary>True when drop-frame numbering skips frame labels (29.97 and 59.94 DF).</summary>
    public bool IsDropFrame { get; init; }

    /// <summary>Real rate in frames per second (29.97002997... for 29.97).</summary>
    public double Fps { get; init; }

    /// <summary>Creates an empty rate; used by storage mappers.</summary>
    public FrameRate() { }

    /// <summary>Creates a rate from its nominal frame count, drop-frame flag and real rate.</summary>
    public FrameRate(int framesPerSecond, bool isDropFrame, double fps)
    {
        FramesPerSecond = framesPerSecond;
        IsDropFrame = isDropFrame;
        Fps = fps;
    }

    /// <summary>23.976 fps (24 labels, not drop-frame).</summary>
    public static FrameRate Fps23_976 { get; } = new(24, false, 24000.0 / 1001.0);
    /// <summary>24 fps film.</summary>
    public static FrameRate Fps24 { get; } = new(24, false, 24);
    /// <summary>25 fps (PAL/EBU).</summary>
    public static FrameRate Fps25 { get; } = new(25, false, 25);
    /// <summary>29.97 fps non-drop.</summary>
    public static FrameRate Fps29_97 { get; } = new(30, false, 30000.0 / 1001.0);
    /// <summary>29.97 fps drop-frame (NTSC).</summary>
    public static FrameRate Fps29_97DropFrame { get; } = new(30, true, 30000.0 / 1001.0);
    /// <summary>30 fps non-drop.</summary>
    public static FrameRate Fps30 { get; } = new(30, false, 30);
    /// <summary>50 fps.</summary>
    public static FrameRate Fps50 { get; } = new(50, false, 50);
    /// <summary>59.94 fps drop-frame.</summary>
    public static FrameRate Fps59_94DropFrame { get; } = new(60, true, 60000.0 / 1001.0);
    /// <summary>60 fps.</summary>
    public static FrameRate Fps60 { get; } = new(60, false, 60);

    /// <summary>Label such as "25", "29.97 DF" or "23.976".</summary>
    public override string ToString()
    {
        var rate = Math.Abs(Fps - Math.Round(Fps)) < 0.0001
            ? ((int)Math.Round(Fps)).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : Fps.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return IsDropFrame ? rate + " DF" : rate;
    }
}
