// Stand-in for SixLabors.ImageSharp.Drawing's RichTextOptions (the package is served only under a paid
// licence): SixLabors.Fonts' text options, used to lay out text the drawing calls rasterise.
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Font, origin, wrapping and alignment of text to draw on an image.
/// </summary>
public class RichTextOptions : TextOptions
{
    /// <summary>Options that draw with <paramref name="font"/>.</summary>
    public RichTextOptions(Font font)
        : base(font)
    {
    }
}
