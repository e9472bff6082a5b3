using SkiaSharp;

namespace TelreLia.Io.Intercom;

/// <summary>JPEG preview of a BGRA frame, scaled down to a maximum width.</summary>
public static class BgraJpegThumbnail
{
    /// <summary>
    /// Encodes <paramref name="bgra"/> (<paramref name="width"/> x <paramref name="height"/>, rows top-down) as JPEG,
    /// scaled to at most <paramref name="maxWidth"/> wide; null when the buffer does not hold the frame.
    /// </summary>
    public static byte[]? Encode(byte[] bgra, int width, int height, int maxWidth = 640, int quality = 55)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4) return null;
        using var source = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        System.Runtime.InteropServices.Marshal.Copy(bgra, 0, source.GetPixels(), width * height * 4);
        var outWidth = maxWidth > 0 && width > maxWidth ? maxWidth : width;
        var outHeight = Math.Max(1, (int)Math.Round((double)height * outWidth / width));
        using var scaled = outWidth == width
            ? source.Copy()
            : source.Resize(new SKImageInfo(outWidth, outHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        if (scaled is null) return null;
        using var image = SKImage.FromBitmap(scaled);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
        return data?.ToArray();
    }
}
