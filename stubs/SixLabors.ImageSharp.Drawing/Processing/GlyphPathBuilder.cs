// Part of the stand-in for SixLabors.ImageSharp.Drawing (the package is served only under a paid
// licence): collects the glyph outlines SixLabors.Fonts lays out into one SkiaSharp path.
using System.Numerics;
using SixLabors.Fonts;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Receives glyph outlines from SixLabors.Fonts' text renderer and adds them to <see cref="Path"/>.
/// </summary>
internal sealed class GlyphPathBuilder : IGlyphRenderer
{
    /// <summary>The outlines of every glyph rendered so far, in image pixel coordinates.</summary>
    public SKPath Path { get; } = new();

    public void BeginText(in FontRectangle bounds)
    {
    }

    public void EndText()
    {
    }

    public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

    public void EndGlyph()
    {
    }

    public void BeginFigure()
    {
    }

    public void MoveTo(Vector2 point) => Path.MoveTo(point.X, point.Y);

    public void LineTo(Vector2 point) => Path.LineTo(point.X, point.Y);

    public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
        => Path.QuadTo(secondControlPoint.X, secondControlPoint.Y, point.X, point.Y);

    public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
        => Path.CubicTo(secondControlPoint.X, secondControlPoint.Y, thirdControlPoint.X, thirdControlPoint.Y, point.X, point.Y);

    public void EndFigure() => Path.Close();

    public TextDecorations EnabledDecorations() => TextDecorations.None;

    public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
        => Path.AddRect(new SKRect(start.X, start.Y - (thickness / 2f), end.X, end.Y + (thickness / 2f)));
}
