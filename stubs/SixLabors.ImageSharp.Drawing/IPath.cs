// Stand-in for SixLabors.ImageSharp.Drawing's IPath (the package is served only under a paid licence):
// a closed shape that the drawing calls rasterise with SkiaSharp.
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing;

/// <summary>
/// A closed shape in image pixel coordinates that can be filled or outlined.
/// </summary>
public interface IPath
{
    /// <summary>Builds the shape as a SkiaSharp path for rasterising.</summary>
    internal SKPath ToSkPath();
}
