namespace TelreLia.Io.Media;

/// <summary>
/// A single BGRA video frame captured from a browser surface.
/// </summary>
public sealed class CapturedFrame
{
    /// <summary>BGRA pixel data, tightly packed (stride = width * 4).</summary>
    public required byte[] Bgra { get; init; }

    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// Assumes 4 bytes per pixel with no row padding. A 1920-wide frame has a stride of 7680.
    /// </summary>
    public int Stride => Width * 4;
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
