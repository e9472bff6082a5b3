namespace TelreLia.Io.Resolume;

/// <summary>
/// Converts between <see cref="ClipPlayDirection"/> and the glyphs Resolume's playdirection parameter
/// uses: "&lt;" reverse, "||" paused, "&gt;" forward.
/// </summary>
public static class ClipPlayDirectionParser
{
    /// <summary>Exact glyph match; null and any other text give Unknown.</summary>
    public static ClipPlayDirection Parse(string? value) =>
        value switch
        {
            "<" => ClipPlayDirection.Reverse,
            "||" => ClipPlayDirection.Paused,
            ">" => ClipPlayDirection.Forward,
            _ => ClipPlayDirection.Unknown,
        };

    /// <summary>The glyph to send for <paramref name="direction"/>; Unknown has none and throws.</summary>
    public static string ToGlyph(ClipPlayDirection direction) =>
        direction switch
        {
            ClipPlayDirection.Reverse => "<",
            ClipPlayDirection.Paused => "||",
            ClipPlayDirection.Forward => ">",
            _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, "No play direction glyph."),
        };
}
