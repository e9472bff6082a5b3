// Stand-in for SixLabors.ImageSharp.Drawing's EllipsePolygon (the package is served only under a paid
// licence): an ellipse rasterised with SkiaSharp.
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing;

/// <summary>
/// An ellipse around a centre point.
/// </summary>
public sealed class EllipsePolygon : IPath
{
    private readonly float _x, _y, _radiusX, _radiusY;

    /// <summary>A circle of <paramref name="radius"/> centred on (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public EllipsePolygon(float x, float y, float radius)
        : this(x, y, radius, radius)
    {
    }

    /// <summary>
    /// An ellipse centred on (<paramref name="x"/>, <paramref name="y"/>) reaching
    /// <paramref name="radiusX"/> left and right and <paramref name="radiusY"/> up and down.
    /// </summary>
    public EllipsePolygon(float x, float y, float radiusX, float radiusY)
    {
        _x = x;
        _y = y;
        _radiusX = radiusX;
        _radiusY = radiusY;
    }

    SKPath IPath.ToSkPath()
    {
        var path = new SKPath();
        path.AddOval(new SKRect(_x - _radiusX, _y - _radiusY, _x + _radiusX, _y + _radiusY));
        return path;
    }
}
