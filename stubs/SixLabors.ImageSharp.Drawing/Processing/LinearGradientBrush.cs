// Stand-in for SixLabors.ImageSharp.Drawing's LinearGradientBrush (the package is served only under a
// paid licence): painted by a SkiaSharp linear-gradient shader.
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Blends colour stops along the line from one point to another; pixels are coloured by where they
/// project onto that line.
/// </summary>
public sealed class LinearGradientBrush : IBrush
{
    private readonly PointF _start;
    private readonly PointF _end;
    private readonly ColorStop[] _stops;

    /// <summary>A gradient from <paramref name="p1"/> to <paramref name="p2"/> through <paramref name="colorStops"/>.</summary>
    public LinearGradientBrush(PointF p1, PointF p2, GradientRepetitionMode repetitionMode, params ColorStop[] colorStops)
    {
        _start = p1;
        _end = p2;
        // Skia wants the stops in ascending order.
        _stops = colorStops.OrderBy(s => s.Ratio).ToArray();
    }

    SKShader IBrush.CreateShader()
        => SKShader.CreateLinearGradient(
            new SKPoint(_start.X, _start.Y),
            new SKPoint(_end.X, _end.Y),
            _stops.Select(s => SkiaLayer.ToSkColor(s.Color)).ToArray(),
            _stops.Select(s => s.Ratio).ToArray(),
            SKShaderTileMode.Clamp);
}
