using TelreLia.Core.Intercom;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Frames for an NDI output: a source picture placed into the output geometry by the operator's fit and anchor, and
/// the picture sent while the source is lost.
/// </summary>
public static class NdiFrameCompositor
{
    /// <summary>How long fade-to-black takes after the source is lost.</summary>
    public static TimeSpan FadeDuration { get; } = TimeSpan.FromSeconds(1);

    /// <summary>Bar colors in B, G, R order (75% bars, as the test pattern generator draws them).</summary>
    private static readonly (byte B, byte G, byte R)[] Bars =
    [
        (192, 192, 192), (0, 192, 192), (192, 192, 0), (0, 192, 0),
        (192, 0, 192), (0, 0, 192), (192, 0, 0), (0, 0, 0),
    ];

    /// <summary>
    /// Places a BGRA source of <paramref name="srcW"/> x <paramref name="srcH"/> into a new BGRA frame of
    /// <paramref name="outW"/> x <paramref name="outH"/>: <c>fit</c> letterboxes, <c>fill</c> crops, <c>scale</c>
    /// stretches; the anchor picks where the picture or the crop sits. Keyed output keeps the source alpha and leaves
    /// the bars transparent; otherwise the frame is opaque with black bars.
    /// </summary>
    public static byte[] Compose(byte[] src, int srcW, int srcH, int outW, int outH, string? fit, string? anchor, bool keyed)
    {
        var output = new byte[outW * outH * 4];
        if (!keyed)
            for (var i = 3; i < output.Length; i += 4) output[i] = 255;
        if (srcW <= 0 || srcH <= 0 || outW <= 0 || outH <= 0 || src.Length < srcW * srcH * 4) return output;

        var (ax, ay) = NdiOutputPresentation.AnchorWeights(anchor);
        // Destination rectangle in the output and the source rectangle it shows.
        double dx = 0, dy = 0, dw = outW, dh = outH, sx = 0, sy = 0, sw = srcW, sh = srcH;
        switch (NdiOutputPresentation.NormalizeFit(fit))
        {
            case NdiOutputPresentation.FitFit:
            {
                var s = Math.Min((double)outW / srcW, (double)outH / srcH);
                dw = Math.Round(srcW * s);
                dh = Math.Round(srcH * s);
                dx = Math.Round((outW - dw) * ax);
                dy = Math.Round((outH - dh) * ay);
                break;
            }
            case NdiOutputPresentation.FitFill:
            {
                var s = Math.Max((double)outW / srcW, (double)outH / srcH);
                sw = outW / s;
                sh = outH / s;
                sx = (srcW - sw) * ax;
                sy = (srcH - sh) * ay;
                break;
            }
        }

        int x0 = (int)dx, y0 = (int)dy, x1 = (int)Math.Min(outW, dx + dw), y1 = (int)Math.Min(outH, dy + dh);
        for (var y = y0; y < y1; y++)
        {
            var srcY = Math.Clamp((int)(sy + (y - dy + 0.5) * sh / dh), 0, srcH - 1);
            var srcRow = srcY * srcW * 4;
            var outRow = y * outW * 4;
            for (var x = x0; x < x1; x++)
            {
                var srcX = Math.Clamp((int)(sx + (x - dx + 0.5) * sw / dw), 0, srcW - 1);
                var s = srcRow + srcX * 4;
                var o = outRow + x * 4;
                output[o] = src[s];
                output[o + 1] = src[s + 1];
                output[o + 2] = src[s + 2];
                output[o + 3] = keyed ? src[s + 3] : (byte)255;
            }
        }
        return output;
    }

    /// <summary>
    /// The frame sent while the source is lost, per the lost-source mode: null for <c>stop</c>, the last frame for
    /// <c>holdLastFrame</c>, the last frame darkened by <paramref name="attenuation"/> (0..1) for <c>fadeToBlack</c>,
    /// black or color bars. A missing or differently sized last frame gives black.
    /// </summary>
    public static byte[]? LostFrame(string? mode, byte[]? last, int width, int height, double attenuation)
    {
        var size = width * height * 4;
        var usableLast = last is not null && last.Length == size ? last : null;
        switch (NdiOutputPresentation.NormalizeLost(mode))
        {
            case NdiOutputPresentation.LostStop:
                return null;
            case NdiOutputPresentation.LostHoldLastFrame when usableLast is not null:
                return (byte[])usableLast.Clone();
            case NdiOutputPresentation.LostFadeToBlack when usableLast is not null:
            {
                var keep = 1.0 - Math.Clamp(attenuation, 0.0, 1.0);
                var faded = new byte[size];
                for (var i = 0; i < size; i += 4)
                {
                    faded[i] = (byte)(usableLast[i] * keep);
                    faded[i + 1] = (byte)(usableLast[i + 1] * keep);
                    faded[i + 2] = (byte)(usableLast[i + 2] * keep);
                    faded[i + 3] = usableLast[i + 3];
                }
                return faded;
            }
            case NdiOutputPresentation.LostColorBars:
            {
                var bars = new byte[size];
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        var (b, g, r) = Bars[Math.Min(Bars.Length - 1, x * Bars.Length / Math.Max(1, width))];
                        var o = (y * width + x) * 4;
                        bars[o] = b;
                        bars[o + 1] = g;
                        bars[o + 2] = r;
                        bars[o + 3] = 255;
                    }
                return bars;
            }
            default:
            {
                var black = new byte[size];
                for (var i = 3; i < size; i += 4) black[i] = 255;
                return black;
            }
        }
    }
}
