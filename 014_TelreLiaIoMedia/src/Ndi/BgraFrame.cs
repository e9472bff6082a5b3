namespace TelreLia.Io.Media.Ndi;

/// <summary>
/// One tightly packed BGRA32 picture (stride = width * 4) handed to frame analysers.
/// </summary>
public readonly record struct BgraFrame(byte[] Data, int Width, int Height, long TimestampUs)
{
    /// <summary>Bytes per row.</summary>
    public int Stride => Width * 4;
}
