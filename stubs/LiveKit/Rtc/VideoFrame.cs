// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>A picture in one of the packed 32-bit pixel layouts.</summary>
public sealed class VideoFrame
{
    /// <summary>Wraps a packed picture; <paramref name="metadata"/> is not carried by the stand-in.</summary>
    public VideoFrame(int width, int height, VideoBufferType type, byte[] data, object? metadata = null)
    {
        Width = width;
        Height = height;
        Type = type;
        DataBytes = data;
    }

    /// <summary>Width in pixels.</summary>
    public int Width { get; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; }

    /// <summary>Pixel layout of <see cref="DataBytes"/>.</summary>
    public VideoBufferType Type { get; }

    /// <summary>The pixels, rows top-down, four bytes each.</summary>
    public byte[] DataBytes { get; }

    /// <summary>A copy of the picture in another pixel layout.</summary>
    public VideoFrame Convert(VideoBufferType type)
    {
        var from = Order(Type);
        var to = Order(type);
        // map[i] = position in the source pixel of the channel that lands at position i.
        Span<int> map = stackalloc int[4];
        for (var i = 0; i < 4; i++)
            map[i] = from.IndexOf(to[i]);
        var src = DataBytes;
        var dst = new byte[src.Length];
        for (var p = 0; p + 3 < src.Length; p += 4)
        {
            dst[p] = src[p + map[0]];
            dst[p + 1] = src[p + map[1]];
            dst[p + 2] = src[p + map[2]];
            dst[p + 3] = src[p + map[3]];
        }
        return new VideoFrame(Width, Height, type, dst);
    }

    private static string Order(VideoBufferType type) => type switch
    {
        VideoBufferType.Rgba => "RGBA",
        VideoBufferType.Abgr => "ABGR",
        VideoBufferType.Argb => "ARGB",
        VideoBufferType.Bgra => "BGRA",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown pixel layout"),
    };
}
