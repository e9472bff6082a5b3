// Stand-in for Haukcode.StreamDeck's KeyImageEncoder (the package is not served and the hardware can't
// be had here): the JPEG a deck's display takes, encoded with ImageSharp.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Haukcode.StreamDeck.Imaging;

/// <summary>
/// Turns an image into the JPEG bytes a Stream Deck display takes.
/// </summary>
public static class KeyImageEncoder
{
    /// <summary>
    /// Scales <paramref name="image"/> to <paramref name="width"/> x <paramref name="height"/>, turns
    /// it upside down when <paramref name="flip"/> is set, and encodes it as JPEG at
    /// <paramref name="quality"/> (1-100).
    /// </summary>
    public static byte[] EncodeJpeg(Image<Rgba32> image, int width, int height, int quality, bool flip)
    {
        using var prepared = image.Clone(ctx =>
        {
            if (image.Width != width || image.Height != height)
                ctx.Resize(width, height);
            if (flip)
                ctx.Rotate(RotateMode.Rotate180);
        });
        using var output = new MemoryStream();
        prepared.SaveAsJpeg(output, new JpegEncoder { Quality = quality });
        return output.ToArray();
    }
}
