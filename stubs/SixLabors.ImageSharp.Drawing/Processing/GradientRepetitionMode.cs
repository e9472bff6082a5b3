// Stand-in for SixLabors.ImageSharp.Drawing's GradientRepetitionMode (the package is served only under
// a paid licence).
namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// What a gradient paints beyond its end points.
/// </summary>
public enum GradientRepetitionMode
{
    /// <summary>No repetition: beyond the ends the end colours carry on.</summary>
    None,
}
