// Stand-in for SixLabors.ImageSharp.Drawing's Polygon (the package is served only under a paid
// licence): a closed shape rasterised with SkiaSharp.
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing;

/// <summary>
/// A closed polygon whose outline follows a line segment and returns to its first point.
/// </summary>
public sealed class Polygon : IPath
{
    private readonly LinearLineSegment _segment;

    /// <summary>Closes <paramref name="segment"/> into a polygon.</summary>
    public Polygon(LinearLineSegment segment) => _segment = segment;

    SKPath IPath.ToSkPath()
    {
        var path = new SKPath();
        var points = _segment.Points;
        path.MoveTo(points[0].X, points[0].Y);
        for (var i = 1; i < points.Count; i++)
            path.LineTo(points[i].X, points[i].Y);
        path.Close();
        return path;
    }
}
