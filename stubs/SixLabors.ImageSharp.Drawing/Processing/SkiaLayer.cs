// Part of the stand-in for SixLabors.ImageSharp.Drawing (the package is served only under a paid
// licence): rasterises shapes with SkiaSharp and blends them into the ImageSharp image.
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Draws onto a transparent SkiaSharp layer the size of the image, then blends that layer over the
/// image (normal source-over blending).
/// </summary>
internal static class SkiaLayer
{
    /// <summary>Runs <paramref name="draw"/> on a fresh transparent canvas and blends the result over the image.</summary>
    public static IImageProcessingContext Paint(IImageProcessingContext ctx, Action<SKCanvas> draw)
    {
        var size = ctx.GetCurrentSize();
        var info = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        bitmap.Erase(SKColors.Transparent);
        using (var canvas = new SKCanvas(bitmap))
        {
            draw(canvas);
            canvas.Flush();
        }

        // ImageSharp's Rgba32 is straight (unpremultiplied) alpha.
        var straight = info.WithAlphaType(SKAlphaType.Unpremul);
        var pixels = new byte[straight.BytesSize];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var pixmap = bitmap.PeekPixels();
            if (!pixmap.ReadPixels(straight, handle.AddrOfPinnedObject(), straight.RowBytes))
                throw new InvalidOperationException("Could not read the rasterised layer");
        }
        finally
        {
            handle.Free();
        }

        using var layer = Image.LoadPixelData<Rgba32>(pixels, size.Width, size.Height);
        return ctx.DrawImage(layer, 1f);
    }

    /// <summary>An anti-aliased paint of <paramref name="color"/>; a stroke when <paramref name="strokeWidth"/> is given.</summary>
    public static SKPaint CreatePaint(Color color, float? strokeWidth = null)
        => new()
        {
            IsAntialias = true,
            Color = ToSkColor(color),
            Style = strokeWidth is null ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
            StrokeWidth = strokeWidth ?? 0f,
        };

    /// <summary>Converts an ImageSharp colour to a SkiaSharp one.</summary>
    public static SKColor ToSkColor(Color color)
    {
        var c = color.ToPixel<Rgba32>();
        return new SKColor(c.R, c.G, c.B, c.A);
    }
}
