namespace TelreLia.Io.Intercom;

/// <summary>
/// Size rules for republished source video: which decoded frames are usable, when a tiny (simulcast low rung) first
/// frame is held back, and when a track published too small is republished larger.
/// </summary>
public static class IntercomSourceVideoSize
{
    /// <summary>Smallest usable side in pixels.</summary>
    public const int MinSide = 16;

    /// <summary>Largest usable side in pixels.</summary>
    public const int MaxSide = 8192;

    /// <summary>Frames at or below this size are the low simulcast rung.</summary>
    public const int TinyWidth = 480, TinyHeight = 270;

    /// <summary>How many tiny first frames are held back (about 3 s at 30 fps) before one is taken anyway.</summary>
    public const int MaxHeldTinyFrames = 90;

    /// <summary>True when a decoded frame has a size that makes sense (not zeroed, not corrupt).</summary>
    public static bool IsUsableDecodedFrame(int width, int height)
        => width >= MinSide && height >= MinSide && width <= MaxSide && height <= MaxSide;

    /// <summary>True when a tiny first frame should be skipped in the hope of a full-size one.</summary>
    public static bool ShouldHoldTinyFirstFrame(int width, int height, int skipped)
        => width <= TinyWidth && height <= TinyHeight && skipped < MaxHeldTinyFrames;

    /// <summary>True when a frame is at least twice the area of the published size, and no side smaller.</summary>
    public static bool ShouldUpgradePublishedSize(int publishedWidth, int publishedHeight, int width, int height)
        => width >= publishedWidth && height >= publishedHeight
           && (long)width * height >= 2L * publishedWidth * publishedHeight;
}
