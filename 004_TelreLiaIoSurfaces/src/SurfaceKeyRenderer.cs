/*
 * Draws the bitmap for one control key as an ImageSharp image. RenderControl merges a deck style
 * with an optional feedback override, brightens the fill for the pressed or just-released state,
 * optionally decodes a data-URL background, and hands everything to the full Render overload. The
 * shorter Render overloads forward there with no warning and no background. Render paints layers
 * in a fixed order: background or solid fill, gloss and shade, press inset or release glow, corner
 * badge and subtitle, auto-sized label, then the warning triangle on top. The text steps use one
 * font family, resolved lazily on first use and shared by all calls; if no family exists, only the
 * fill and chrome are drawn.
 */
using System.Numerics;
using TelreLia.Core.Decks;
using TelreLia.Io;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace TelreLia.Io.Surfaces;

/// <summary>
/// The only state is the lazily resolved font family. Each call builds and returns a new image, or,
/// when a background is passed, draws onto that same image.
/// </summary>
public static class SurfaceKeyRenderer
{
    // Resolved once. Picks the first family actually present on this host.
    private static readonly Lazy<FontFamily?> DefaultFamily = new(ResolveFontFamily);

    /// <summary>
    /// Runs once through the Lazy field, when the first Render reaches the text steps; Lazy's
    /// default mode lets only one thread run it. The list order sets priority, and the first name
    /// SystemFonts finds wins.
    /// </summary>
    private static FontFamily? ResolveFontFamily()
    {
        string[] preferred = { "Segoe UI", "Arial", "Helvetica", "DejaVu Sans", "Liberation Sans", "Noto Sans" };
        foreach (var name in preferred)
        {
            if (SystemFonts.TryGet(name, out var family))
            {
                return family;
            }
        }

        // Fall back to whatever family the box happens to have; null if no
        // system fonts are installed so the caller can skip text rendering
        // instead of throwing.
        return SystemFonts.Families.Any() ? SystemFonts.Families.First() : null;
    }

    public static Image<Rgba32> RenderControl(
        DeckStyle style,
        DeckStyleOverride? feedback,
        int width,
        int height,
        bool pressed = false,
        float releaseGlow = 0f)
    {
        // Each value comes from feedback when feedback is non-null and that field is set, and from
        // the style otherwise. A missing or unparsable color falls back to the fixed default
        // passed here.
        var bg = ParseColor(feedback?.BgColor ?? style.BgColor, new Rgba32(39, 48, 61));
        var fg = ParseColor(feedback?.TextColor ?? style.TextColor, new Rgba32(234, 241, 244));
        var label = feedback?.Label ?? style.Label ?? string.Empty;
        var badge = feedback?.Badge ?? style.Badge;
        var subtitle = feedback?.Subtitle ?? style.Subtitle;
        var warning = feedback?.Warning ?? style.Warning;

        // A press beats the glow: a pressed key moves 30% toward white and releaseGlow is ignored.
        // Otherwise the glow is capped at 1, so glow 0.5 brightens by 0.11 and glow 3 by 0.22. A
        // zero or negative glow leaves bg unchanged.
        if (pressed)
        {
            bg = Brighten(bg, 0.30f);
        }
        else if (releaseGlow > 0f)
        {
            bg = Brighten(bg, Math.Min(1f, releaseGlow) * 0.22f);
        }

        // A background that loads replaces the solid bg fill in Render, so the brightening above
        // only shows on keys without an image. The press and glow borders still apply to both.
        var background = TryLoadBackground(feedback?.BackgroundImage ?? style.BackgroundImage, width, height);
        return Render(bg, fg, label, badge, subtitle, warning, width, height, pressed, releaseGlow, background);
    }

    // Near-black key, no label/glyph. Used when a key has no configured
    // action so it still looks like a deliberate "empty" slot rather than a
    // rendering error.
    public static Image<Rgba32> RenderBlank(int width, int height)
        => new(width, height, new Rgba32(12, 14, 18));

    public static Image<Rgba32> Render(
        Rgba32 bg,
        Rgba32 fg,
        string? label,
        int width,
        int height,
        bool pressed = false,
        float releaseGlow = 0f)
        => Render(bg, fg, label, badge: null, subtitle: null, warning: false, width, height, pressed, releaseGlow, background: null);

    public static Image<Rgba32> Render(
        Rgba32 bg,
        Rgba32 fg,
        string? label,
        string? badge,
        string? subtitle,
        int width,
        int height,
        bool pressed = false,
        float releaseGlow = 0f)
        => Render(bg, fg, label, badge, subtitle, warning: false, width, height, pressed, releaseGlow, background: null);

    public static Image<Rgba32> Render(
        Rgba32 bg,
        Rgba32 fg,
        string? label,
        string? badge,
        string? subtitle,
        bool warning,
        int width,
        int height,
        bool pressed = false,
        float releaseGlow = 0f,
        Image<Rgba32>? background = null)
    {
        // A given background is drawn on in place and returned, so the caller gets that same
        // instance back. Its size is not checked against width and height.
        var image = background ?? new Image<Rgba32>(width, height, bg);
        if (background is not null)
        {
            // Scrim so the overlaid label/gloss stays readable over a bright image.
            image.Mutate(ctx => ctx.Fill(Color.FromRgba(0, 0, 0, 88)));
        }

        // The sheen goes before the press and glow borders so those borders sit on top of the
        // gloss.
        ApplyGlassSheen(image, width, height, pressed);

        // Key chrome: press knocks the key INWARD with a border
        // (inset shadow), and releasing fires a white glow that bleeds over
        // the idle state and then fades.
        if (pressed)
        {
            // The inset border thickness scales with key width but never drops below 2px; a 72px
            // key gets 3.6px. The rectangle is pulled in by 1px on each side.
            image.Mutate(ctx => ctx.Draw(
                Color.FromRgba(0, 0, 0, 100),
                Math.Max(2f, width / 20f),
                new RectangleF(1, 1, width - 2, height - 2)));
        }
        else if (releaseGlow > 0f)
        {
            // Glow alpha is proportional to the capped glow: 0.5 gives 115, and 1 or more gives
            // 230.
            var glowAlpha = (byte)Math.Clamp((int)(Math.Min(1f, releaseGlow) * 230f), 0, 255);
            image.Mutate(ctx => ctx.Draw(
                Color.FromRgba(255, 255, 255, glowAlpha),
                Math.Max(2f, width / 22f),
                new RectangleF(1, 1, width - 2, height - 2)));
        }

        // With no font family at all, the key is returned after the chrome. It then has no label,
        // subtitle or warning, and not even the vector mode badges, because those come after this
        // check.
        if (DefaultFamily.Value is not { } family)
        {
            return image;
        }

        var hasBadge = !string.IsNullOrWhiteSpace(badge);
        var hasSubtitle = !string.IsNullOrWhiteSpace(subtitle);
        // The badge and subtitle use the text color at 85% of its alpha, so an opaque 255 becomes
        // 216.
        var badgeColor = new Rgba32(fg.R, fg.G, fg.B, (byte)(fg.A * 0.85f));

        // Mode glyphs via vector strokes instead of a Unicode font: system
        // fonts on minimal hosts often lack ×/⇄/∞. Known tags ("1×", "⇄",
        // "∞") map onto drawn shapes; anything else falls back to text
        // rendering.
        if (hasBadge && !TryDrawModeBadge(image, badge!, badgeColor, width, height))
        {
            // Only reached when TryDrawModeBadge returned false, that is, for "HOLD" and for
            // unrecognized tags.
            DrawCornerText(image, family, AsciiSafeBadge(badge!), badgeColor, width, height, bottomRight: true);
        }

        if (hasSubtitle)
        {
            // The subtitle goes in the bottom-left corner while the badge takes the bottom-right,
            // so both share the bottom strip.
            DrawCornerText(image, family, subtitle!, badgeColor, width, height, bottomRight: false);
        }

        if (!string.IsNullOrWhiteSpace(label))
        {
            // Budget the vertical band: a corner badge or subtitle reserves
            // space and nudges the label upward.
            var textTop = hasBadge || hasSubtitle ? height * 0.22f : 0f;
            // Example for a 72x72 key with a badge: textTop is 15.84 and originY is 36 - 5.54 =
            // 30.46, plus 1.3 when pressed. maxWidth is 60.48 and bandHeight is 72 - 11.52 - 15.84
            // = 44.64.
            var originY = (height / 2f) - (textTop * 0.35f) + (pressed ? height * 0.018f : 0f);
            var maxWidth = width - 2f * (width * 0.08f);
            var bandHeight = height - 2f * (width * 0.08f) - textTop;

            var matched = false;
            // Shrinks the bold font in 1.5pt steps, starting at 28% of the height, until the
            // wrapped label's measured bounds fit both the width and the band; a 72px key tries
            // 20.16, then 18.66, and so on. Keys under 25px tall start below 7pt, so the loop
            // never runs and the fallback below is used.
            for (var size = height * 0.28f; size >= 7f; size -= 1.5f)
            {
                var font = family.CreateFont(size, FontStyle.Bold);
                var opts = new RichTextOptions(font)
                {
                    WrappingLength = maxWidth,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Origin = new System.Numerics.Vector2(width / 2f, originY),
                };

                var bounds = TextMeasurer.MeasureBounds(label, opts);
                if (bounds.Width <= maxWidth && bounds.Height <= bandHeight)
                {
                    image.Mutate(ctx => ctx.DrawText(opts, label, fg));
                    matched = true;
                    break;
                }
            }

            // If even the smallest size overflows, the label is still drawn at 7pt and may spill
            // past the band or the key edges.
            if (!matched)
            {
                var font = family.CreateFont(7f, FontStyle.Bold);
                var opts = new RichTextOptions(font)
                {
                    WrappingLength = maxWidth,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Origin = new System.Numerics.Vector2(width / 2f, originY),
                };
                image.Mutate(ctx => ctx.DrawText(opts, label, fg));
            }
        }

        if (warning)
        {
            DrawWarningOverlay(image, width, height);
        }

        return image;
    }

    // Amber warning triangle with a light "!". Drawn last so it stays
    // visible over pressed insets, gloss, and badges; composes with
    // whatever the key's idle/pressed colors are instead of replacing them.
    private static void DrawWarningOverlay(Image<Rgba32> image, int width, int height)
    {
        // The triangle size is 42% of the shorter side. It is centred horizontally with its middle
        // at 42% of the height. On a 72x72 key, the apex sits near y 15.7 and the base near y
        // 42.9.
        var size = Math.Min(width, height) * 0.42f;
        var cx = width * 0.5f;
        var cy = height * 0.42f;
        var top = new PointF(cx, cy - size * 0.48f);
        var left = new PointF(cx - size * 0.48f, cy + size * 0.42f);
        var right = new PointF(cx + size * 0.48f, cy + size * 0.42f);

        // A fill alpha of 140 keeps the key color partly visible through the amber.
        var amber = Color.FromRgba(245, 158, 11, 140);
        var edge = Color.FromRgba(255, 255, 255, 200);
        var strokeWidth = Math.Max(1.5f, width * 0.03f);

        var triangle = new Polygon(new LinearLineSegment(top, left, right));
        image.Mutate(ctx =>
        {
            ctx.Fill(amber, triangle);
            ctx.Draw(edge, strokeWidth, triangle);

            // "!" = short upright bar + dot.
            var barTop = cy - size * 0.18f;
            var barBottom = cy + size * 0.12f;
            ctx.DrawLine(edge, strokeWidth * 1.2f, new PointF(cx, barTop), new PointF(cx, barBottom));
            // The dot centre sits 0.14 of the size below the bar end, which keeps it apart from
            // the bar.
            var dotRadius = Math.Max(1.2f, width * 0.025f);
            ctx.Fill(edge, new EllipsePolygon(cx, barBottom + size * 0.14f, dotRadius));
        });
    }

    // Vector glyphs drawn in the badge color. Anything we don't recognize
    // stays text.
    private static bool TryDrawModeBadge(Image<Rgba32> image, string badge, Rgba32 fg, int width, int height)
    {
        // The icon box is anchored to the bottom-right corner, inset by 6% of the width (at least
        // 2px), and is iconH tall (18% of the height, at least 10px). Each Draw helper extends
        // leftward from right by its own width.
        var inset = Math.Max(2f, width * 0.06f);
        var iconH = Math.Max(10f, height * 0.18f);
        var stroke = Math.Max(1.25f, width * 0.025f);
        var color = Color.FromRgba(fg.R, fg.G, fg.B, fg.A);
        var right = width - inset;
        var top = height - inset - iconH;

        // Matching is exact, and "1x" is accepted alongside "1×". "HOLD" and any other tag return
        // false, so the caller draws them as corner text.
        return badge switch
        {
            "1×" or "1x" => DrawOneShotBadge(image, color, stroke, right, top, iconH),

            // Playback markers: hold stays text, toggle = opposing arrows,
            // loop = infinity.
            "HOLD" => false,
            "⇄" => DrawToggleBadge(image, color, stroke, right, top, iconH),
            "∞" => DrawLoopBadge(image, color, stroke, right, top, iconH),
            "∞⇄" => DrawLoopToggleBadge(image, color, stroke, right, top, iconH),
            _ => false,
        };
    }

    /// <summary>
    /// Fills a square of side iconH: a vertical bar at 18% across, then an × whose arms reach 28%
    /// of iconH either side of a centre at 62%. It returns true so the caller skips text.
    /// </summary>
    private static bool DrawOneShotBadge(Image<Rgba32> image, Color color, float stroke, float right, float top, float iconH)
    {
        // A slim bar tapped once: |
        var size = iconH;
        var x0 = right - size;
        var midY = top + size * 0.5f;
        image.Mutate(ctx =>
        {
            ctx.DrawLine(color, stroke, new PointF(x0 + size * 0.18f, top + size * 0.15f), new PointF(x0 + size * 0.18f, top + size * 0.85f));

            // Followed by a small ×.
            var cx = x0 + size * 0.62f;
            var r = size * 0.28f;
            ctx.DrawLine(color, stroke, new PointF(cx - r, midY - r), new PointF(cx + r, midY + r));
            ctx.DrawLine(color, stroke, new PointF(cx - r, midY + r), new PointF(cx + r, midY - r));
        });

        return true;
    }

    private static bool DrawToggleBadge(Image<Rgba32> image, Color color, float stroke, float right, float top, float iconH)
    {
        // The box is 1.35 iconH wide. The upper rail points right and the lower rail points left,
        // and each arrowhead is two strokes meeting at the rail's tip.
        var w = iconH * 1.35f;
        var x0 = right - w;
        var yTop = top + iconH * 0.28f;
        var yBot = top + iconH * 0.72f;
        // The arrowhead length is 22% of iconH but at least 2.5px, with wings spreading 0.55 of
        // that above and below the rail.
        var head = Math.Max(2.5f, iconH * 0.22f);
        image.Mutate(ctx =>
        {
            // Two opposing rails with arrowheads: toggle flips state on
            // each tap, so both directions matter.
            ctx.DrawLine(color, stroke, new PointF(x0, yTop), new PointF(x0 + w - head, yTop));
            ctx.DrawLine(color, stroke, new PointF(x0 + w - head, yTop - head * 0.55f), new PointF(x0 + w, yTop));
            ctx.DrawLine(color, stroke, new PointF(x0 + w - head, yTop + head * 0.55f), new PointF(x0 + w, yTop));

            ctx.DrawLine(color, stroke, new PointF(x0 + head, yBot), new PointF(x0 + w, yBot));
            ctx.DrawLine(color, stroke, new PointF(x0 + head, yBot - head * 0.55f), new PointF(x0, yBot));
            ctx.DrawLine(color, stroke, new PointF(x0 + head, yBot + head * 0.55f), new PointF(x0, yBot));
        });

        return true;
    }

    private static bool DrawLoopBadge(Image<Rgba32> image, Color color, float stroke, float right, float top, float iconH)
    {
        // Infinity: two lobes side by side on the midline.
        var w = iconH * 1.45f;
        // The lobe centres are 0.69 iconH apart while each lobe is 0.76 iconH wide, so the two
        // ellipses overlap slightly in the middle like a figure eight.
        var x0 = right - w;
        var r = iconH * 0.38f;
        var cy = top + iconH * 0.5f;
        var leftCx = x0 + r;
        var rightCx = x0 + w - r;
        image.Mutate(ctx =>
        {
            ctx.Draw(color, stroke, new EllipsePolygon(leftCx, cy, r, iconH * 0.36f));
            ctx.Draw(color, stroke, new EllipsePolygon(rightCx, cy, r, iconH * 0.36f));
        });

        return true;
    }

    private static bool DrawLoopToggleBadge(Image<Rgba32> image, Color color, float stroke, float right, float top, float iconH)
    {
        // The total width is 1.9 iconH: a smaller loop of 1.1 iconH on the left, a gap of 0.08
        // iconH, then a double arrow in the remaining 0.72 iconH.
        var w = iconH * 1.9f;
        var x0 = right - w;
        var loopW = iconH * 1.1f;
        var r = iconH * 0.3f;
        var cy = top + iconH * 0.5f;
        image.Mutate(ctx =>
        {
            ctx.Draw(color, stroke, new EllipsePolygon(x0 + r, cy, r, iconH * 0.3f));
            ctx.Draw(color, stroke, new EllipsePolygon(x0 + loopW - r, cy, r, iconH * 0.3f));
        });

        // Double-headed arrow after the loop it toggles.
        var ax0 = x0 + loopW + iconH * 0.08f;
        var aw = w - loopW - iconH * 0.08f;
        var yTop = top + iconH * 0.3f;
        var yBot = top + iconH * 0.7f;
        // These arrowheads are smaller than in DrawToggleBadge: 16% of iconH, at least 2px, with
        // wings at half that length.
        var head = Math.Max(2f, iconH * 0.16f);
        image.Mutate(ctx =>
        {
            ctx.DrawLine(color, stroke, new PointF(ax0, yTop), new PointF(ax0 + aw - head, yTop));
            ctx.DrawLine(color, stroke, new PointF(ax0 + aw - head, yTop - head * 0.5f), new PointF(ax0 + aw, yTop));
            ctx.DrawLine(color, stroke, new PointF(ax0 + aw - head, yTop + head * 0.5f), new PointF(ax0 + aw, yTop));

            ctx.DrawLine(color, stroke, new PointF(ax0 + head, yBot), new PointF(ax0 + aw, yBot));
            ctx.DrawLine(color, stroke, new PointF(ax0 + head, yBot - head * 0.5f), new PointF(ax0, yBot));
            ctx.DrawLine(color, stroke, new PointF(ax0 + head, yBot + head * 0.5f), new PointF(ax0, yBot));
        });

        return true;
    }

    private static void DrawCornerText(
        Image<Rgba32> image,
        FontFamily family,
        string text,
        Rgba32 fg,
        int width,
        int height,
        bool bottomRight)
    {
        // The font size is 14% of the height but at least 8pt. The origin is the bottom corner,
        // inset by 6% of the width. The alignment pins the text's bottom edge, and its right or
        // left edge, to that origin.
        var size = Math.Max(8f, height * 0.14f);
        var font = family.CreateFont(size, FontStyle.Bold);
        var inset = Math.Max(2f, width * 0.06f);
        var options = new RichTextOptions(font)
        {
            HorizontalAlignment = bottomRight ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Origin = new System.Numerics.Vector2(bottomRight ? width - inset : inset, height - inset),
        };

        image.Mutate(ctx => ctx.DrawText(options, text, fg));
    }

    /// <summary>
    /// Swaps the three non-ASCII mode symbols for ASCII so fonts lacking them still show something.
    /// For example, "2×" becomes "2x" and an unrecognized "⇄∞" becomes "&lt;&gt;8".
    /// </summary>
    private static string AsciiSafeBadge(string badge)
        => badge
            .Replace("×", "x", StringComparison.Ordinal)
            .Replace("⇄", "<>", StringComparison.Ordinal)
            .Replace("∞", "8", StringComparison.Ordinal);

    private static void ApplyGlassSheen(Image<Rgba32> image, int width, int height, bool pressed)
    {
        // Top-to-bottom gloss highlight plus a subtle dark band at the
        // bottom, like a physical key catching the light; a press flattens
        // it (the key sinks into a shadow).
        var highlight = (byte)(pressed ? 16 : 36);
        // Pressed keys get a weaker highlight (alpha 16 instead of 36) and a darker bottom shade
        // (alpha 60 instead of 40).
        var shadowAlpha = (byte)(pressed ? 60 : 40);

        // The white highlight fades from the top edge to transparent at 58% of the height. The
        // dark shade starts transparent at 60% and deepens toward the bottom edge.
        var sheen = new LinearGradientBrush(
            new System.Numerics.Vector2(0, 0),
            new System.Numerics.Vector2(0, height * 0.58f),
            GradientRepetitionMode.None,
            new ColorStop(0f, Color.FromRgba(255, 255, 255, highlight)),
            new ColorStop(1f, Color.FromRgba(255, 255, 255, 0)));

        var shade = new LinearGradientBrush(
            new System.Numerics.Vector2(0, height * 0.6f),
            new System.Numerics.Vector2(0, height),
            GradientRepetitionMode.None,
            new ColorStop(0f, Color.FromRgba(0, 0, 0, 0)),
            new ColorStop(1f, Color.FromRgba(0, 0, 0, shadowAlpha)));

        // Both brushes fill the whole image in one Mutate call, sheen first.
        image.Mutate(ctx => ctx.Fill(sheen).Fill(shade));
    }

    /// <summary>
    /// Accepts only inline data URLs starting with "data:image/", compared case-insensitively;
    /// anything else returns null and the key keeps its solid color. The declared media type is not
    /// compared with the bytes, because ImageSharp detects the format itself.
    /// </summary>
    internal static Image<Rgba32>? TryLoadBackground(string? url, int width, int height)
    {
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var comma = url.IndexOf(',');
        // Requires a comma with at least one character after it; a URL ending right at the comma
        // is rejected here.
        if (comma < 0 || comma >= url.Length - 1)
        {
            return null;
        }

        try
        {
            // Everything after the first comma is decoded as base64, whatever the header between
            // the prefix and the comma says.
            var bytes = Convert.FromBase64String(url[(comma + 1)..]);
            var image = Image.Load<Rgba32>(bytes);
            // Crop mode scales the image to cover width x height and trims the overflow, so the
            // result matches the key size exactly.
            image.Mutate(ctx => ctx.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Crop,
                Size = new Size(width, height),
            }));
            return image;
        }
        catch
        {
            // Bad base64, an unknown image format, or any other failure during load or resize
            // yields null instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Accepts "rgb" or "rrggbb" after any number of leading '#'. Other lengths or non-hex digits
    /// return the fallback. A parsed color is opaque because no alpha is read. For example,
    /// "#1e90ff" gives 0x1E90FF, so R is 30, G is 144 and B is 255.
    /// </summary>
    public static Rgba32 ParseColor(string? hex, Rgba32 fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        var cleaned = hex.TrimStart('#');
        if (cleaned.Length == 3)
        {
            // The short form doubles each digit, so "f80" becomes "ff8800".
            cleaned = $"{cleaned[0]}{cleaned[0]}{cleaned[1]}{cleaned[1]}{cleaned[2]}{cleaned[2]}";
        }

        if (cleaned.Length != 6 || !uint.TryParse(cleaned, System.Globalization.NumberStyles.HexNumber, null, out var value))
        {
            return fallback;
        }

        return new Rgba32(
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF));
    }

    /// <summary>
    /// Moves each channel the given fraction of the way to 255 and truncates. For example, R 39
    /// with amount 0.30 becomes 39 + 216 x 0.30 = 103.8, stored as 103. Alpha is not carried over,
    /// so the result is opaque.
    /// </summary>
    private static Rgba32 Brighten(Rgba32 c, float amount)
        => new(
            (byte)Math.Min(255, c.R + ((255 - c.R) * amount)),
            (byte)Math.Min(255, c.G + ((255 - c.G) * amount)),
            (byte)Math.Min(255, c.B + ((255 - c.B) * amount)));
}
