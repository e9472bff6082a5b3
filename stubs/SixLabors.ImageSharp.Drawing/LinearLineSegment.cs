// Stand-in for SixLabors.ImageSharp.Drawing's LinearLineSegment (the package is served only under a
// paid licence): straight lines through a list of points.
namespace SixLabors.ImageSharp.Drawing;

/// <summary>
/// A run of straight lines joining the given points in order.
/// </summary>
public sealed class LinearLineSegment
{
    /// <summary>Joins <paramref name="start"/>, <paramref name="end"/> and any further points in order.</summary>
    public LinearLineSegment(PointF start, PointF end, params PointF[] additionalPoints)
    {
        var points = new PointF[2 + additionalPoints.Length];
        points[0] = start;
        points[1] = end;
        additionalPoints.CopyTo(points, 2);
        Points = points;
    }

    /// <summary>The points the segment passes through, in order.</summary>
    internal IReadOnlyList<PointF> Points { get; }
}
