// Stand-in for SixLabors.ImageSharp.Drawing's fill, draw and text extensions (the package is served only
// under a paid licence): each call is rasterised with SkiaSharp and blended into the ImageSharp image;
// text is laid out by SixLabors.Fonts.
using SixLabors.Fonts;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Fills, outlines, lines and text drawn over an image, anti-aliased and alpha-blended over what is
/// already there.
/// </summary>
public static class DrawingExtensions
{
    /// <summary>Blends <paramref name="color"/> over the whole image.</summary>
    public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color)
        => SkiaLayer.Paint(source, canvas =>
        {
            using var paint = SkiaLayer.CreatePaint(color);
            canvas.DrawPaint(paint);
        });

    /// <summary>Paints the whole image with <paramref name="brush"/>, blended over what is there.</summary>
    public static IImageProcessingContext Fill(this IImageProcessingContext source, IBrush brush)
        => SkiaLayer.Paint(source, canvas =>
        {
            using var shader = brush.CreateShader();
            using var paint = new SKPaint { IsAntialias = true, Shader = shader, Style = SKPaintStyle.Fill };
            canvas.DrawPaint(paint);
        });

    /// <summary>Fills <paramref name="rectangle"/> with <paramref name="color"/>.</summary>
    public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color, RectangleF rectangle)
        => SkiaLayer.Paint(source, canvas =>
        {
            using var paint = SkiaLayer.CreatePaint(color);
            canvas.DrawRect(ToSkRect(rectangle), paint);
        });

    /// <summary>Fills the inside of <paramref name="path"/> with <paramref name="color"/>.</summary>
    public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color, IPath path)
        => SkiaLayer.Paint(source, canvas =>
        {
            using var paint = SkiaLayer.CreatePaint(color);
            using var skPath = path.ToSkPath();
            canvas.DrawPath(skPath, paint);
        });

    /// <summary>Outlines <paramref name="rectangle"/> with a pen <paramref name="thickness"/> wide, centred on the edge.</summary>
    public static IImageProcessingContext Draw(this IImageProcessingContext source, Color color, float thickness, RectangleF rectangle)
        => SkiaLayer.Paint(source, canvas =>
        {
            using var paint = SkiaLayer.CreatePaint(color, thickness);
            canvas.DrawRect(ToSkRect(rectangle), paint);
        });

    /// <summary>Outlines <paramref name="path"/> with a pen <paramref name="thickness"/> wide, centred on the edge.</summary>
    public static IImageProcessingContext Draw(this IImageProcessingContext source, Color color, float thickness, IPath path)
        => SkiaLayer.Paint(source, canvas =>
        {
            using var paint = SkiaLayer.CreatePaint(color, thickness);
            using var skPath = path.ToSkPath();
            canvas.DrawPath(skPath, paint);
        });

    /// <summary>Draws straight lines joining <paramref name="points"/> in order, <paramref name="thickness"/> wide.</summary>
    public static IImageProcessingContext DrawLine(this IImageProcessingContext source, Color color, float thickness, params PointF[] points)
        => SkiaLayer.Paint(source, canvas =>
        {
            if (points.Length < 2) return;
            using var paint = SkiaLayer.CreatePaint(color, thickness);
            using var path = new SKPath();
            path.MoveTo(points[0].X, points[0].Y);
            for (var i = 1; i < points.Length; i++)
                path.LineTo(points[i].X, points[i].Y);
            canvas.DrawPath(path, paint);
        });

    /// <summary>
    /// Lays <paramref name="text"/> out with <paramref name="textOptions"/> (font, origin, wrapping,
    /// alignment) and fills its glyphs with <paramref name="color"/>.
    /// </summary>
    public static IImageProcessingContext DrawText(this IImageProcessingContext source, RichTextOptions textOptions, string text, Color color)
        => SkiaLayer.Paint(source, canvas =>
        {
            var glyphs = new GlyphPathBuilder();
            TextRenderer.RenderTextTo(glyphs, text, textOptions);
            using var paint = SkiaLayer.CreatePaint(color);
            using var path = glyphs.Path;
            canvas.DrawPath(path, paint);
        });

    private static SKRect ToSkRect(RectangleF r) => new(r.Left, r.Top, r.Right, r.Bottom);
}
