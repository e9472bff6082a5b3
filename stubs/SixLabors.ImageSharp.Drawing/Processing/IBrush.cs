// Stand-in for SixLabors.ImageSharp.Drawing's IBrush (the package is served only under a paid
// licence): a paint source that the fill calls hand to SkiaSharp as a shader.
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Decides the colour of each pixel a fill covers.
/// </summary>
public interface IBrush
{
    /// <summary>Builds the SkiaSharp shader that paints like this brush.</summary>
    internal SKShader CreateShader();
}
