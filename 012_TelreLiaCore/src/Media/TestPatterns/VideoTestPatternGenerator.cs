/*
 * Produces numbered BGRA test frames of a fixed size. FrameCounter fills every pixel with a color
 * that encodes the frame number; other kinds copy a once-built eight-bar image, and IdentityBars
 * also stamps the generator id, frame number and time into row 0 through VideoFrameIdentity. Each
 * call advances FrameNumber and returns a fresh array.
 */
namespace TelreLia.Core.Media.TestPatterns;

/// <summary>
/// Deterministic BGRA test frames for media simulators.
/// Color bars are static per (width,height); only the identity watermark changes per frame.
/// </summary>
public sealed class VideoTestPatternGenerator
{
    public string GeneratorId { get; }
    public int Width { get; }
    public int Height { get; }
    public VideoTestPatternKind Kind { get; }
    /// <summary>Monotonic producer index (incremented in <see cref="NextBgra"/>).</summary>
    public uint FrameNumber { get; private set; }

    /// <summary>
    /// Built on the first bar frame and reused as the copy source; it is never handed to callers.
    /// </summary>
    private byte[]? _staticBars;

    /// <summary>Bar colors in B, G, R order.</summary>
    private static readonly (byte B, byte G, byte R)[] Bars =
    {
        (192, 192, 192),
        (0, 192, 192),
        (192, 192, 0),
        (0, 192, 0),
        (192, 0, 192),
        (0, 0, 192),
        (192, 0, 0),
        (0, 0, 0),
    };

    public VideoTestPatternGenerator(
        string generatorId,
        int width = 320,
        int height = 180,
        VideoTestPatternKind kind = VideoTestPatternKind.IdentityBars)
    {
        if (string.IsNullOrWhiteSpace(generatorId))
            throw new ArgumentException("generatorId is required", nameof(generatorId));
        // A width of at least 86 keeps the identity watermark within row 0.
        if (width < VideoFrameIdentity.HeaderBytes || height < 2)
            throw new ArgumentOutOfRangeException(nameof(width));
        GeneratorId = generatorId;
        Width = width;
        Height = height;
        Kind = kind;
    }

    /// <summary>
    /// Next BGRA frame. Always allocates a new buffer so callers may hold prior frames.
    /// </summary>
    public byte[] NextBgra(DateTime? utc = null)
    {
        // Post-increment: the first frame is numbered 0, and FrameNumber then reads 1.
        uint frame = FrameNumber++;
        if (Kind == VideoTestPatternKind.FrameCounter)
        {
            var noWm = new byte[Width * Height * 4];
            FillFrameCounter(noWm, frame);
            return noWm;
        }

        EnsureStaticBars();
        var bgra = new byte[_staticBars!.Length];
        Buffer.BlockCopy(_staticBars, 0, bgra, 0, _staticBars.Length);
        // Any kind other than IdentityBars and FrameCounter gets the bars with no watermark.
        if (Kind == VideoTestPatternKind.IdentityBars)
            VideoFrameIdentity.Write(bgra, Width, Height, GeneratorId, frame, (utc ?? DateTime.UtcNow).Ticks);
        return bgra;
    }

    private void EnsureStaticBars()
    {
        if (_staticBars is not null)
            return;
        _staticBars = new byte[Width * Height * 4];
        FillColorBars(_staticBars);
    }

    private void FillColorBars(byte[] bgra)
    {
        // Bars are Width / 8 pixels wide, so 320 gives 40 each. With 100, bars are 12 wide and x
        // 96–99 would index bar 8, so the clamp widens the last bar to 16 pixels (x 84–99).
        int barW = Math.Max(1, Width / Bars.Length);
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                int bi = Math.Min(Bars.Length - 1, x / barW);
                (byte b, byte g, byte r) = Bars[bi];
                int o = (y * Width + x) * 4;
                bgra[o + 0] = b;
                bgra[o + 1] = g;
                bgra[o + 2] = r;
                bgra[o + 3] = 255;
            }
        }
    }

    private void FillFrameCounter(byte[] bgra, uint frame)
    {
        // The low three bytes of the frame number go to B, G and R: frame 258 gives B=2, G=1, R=0.
        // The top byte is dropped, so colors repeat every 16,777,216 frames.
        byte b = (byte)(frame & 0xFF);
        byte g = (byte)((frame >> 8) & 0xFF);
        byte r = (byte)((frame >> 16) & 0xFF);
        for (int i = 0; i < bgra.Length; i += 4)
        {
            bgra[i + 0] = b;
            bgra[i + 1] = g;
            bgra[i + 2] = r;
            bgra[i + 3] = 255;
        }
    }
}
