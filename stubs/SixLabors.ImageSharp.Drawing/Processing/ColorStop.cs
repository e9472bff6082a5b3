// Stand-in for SixLabors.ImageSharp.Drawing's ColorStop (the package is served only under a paid
// licence).
namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// A colour at a position along a gradient, 0 at its start and 1 at its end.
/// </summary>
public readonly struct ColorStop
{
    /// <summary>Places <paramref name="color"/> at <paramref name="ratio"/> along the gradient.</summary>
    public ColorStop(float ratio, Color color)
    {
        Ratio = ratio;
        Color = color;
    }

    /// <summary>Position along the gradient, 0 to 1.</summary>
    public float Ratio { get; }

    /// <summary>Colour at that position.</summary>
    public Color Color { get; }
}
