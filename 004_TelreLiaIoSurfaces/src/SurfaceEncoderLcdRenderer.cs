/*
 * Draws a row of encoder LCD cells into one RGBA image and builds a text key of the panel content.
 * RenderStrip splits the width evenly among the expected encoder count and fills any missing
 * panels with an inactive placeholder. It draws each cell through DrawPanel, then lays faint
 * divider lines over the cells. DrawPanel fills a background and draws label and value text only
 * when a system font was found. It then draws a meter track, plus a fill and a peak marker for
 * active panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelreLia.Core.Decks;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace TelreLia.Io.Surfaces;

/// <summary>
/// Renders the shared dim-state encoder LCD strip — the visual equivalent of X-Touch scribble
/// strips and Stream Deck+ LCD panels — from the neutral <see cref="EncoderLcdPanel"/> model.
/// </summary>
public static class SurfaceEncoderLcdRenderer
{
    /// <summary>
    /// Resolved once, on first use, and shared by every render; a null value means panels are drawn
    /// without text.
    /// </summary>
    private static readonly Lazy<FontFamily?> Family = new(ResolveFont);

    private static FontFamily? ResolveFont()
    {
        // Names are tried in order; if none is installed, the first available family is used, or
        // null when there are none.
        Span<string> candidates = ["Segoe UI", "Arial", "Helvetica", "DejaVu Sans", "Liberation Sans", "Noto Sans"];
        foreach (var name in candidates)
        {
            if (SystemFonts.TryGet(name, out var f)) return f;
        }
        return SystemFonts.Families.Any() ? SystemFonts.Families.First() : null;
    }

    /// <summary>Render expecting exactly <paramref name="encoderCount"/> panels (the surface's contribution).</summary>
    public static Image<Rgba32> RenderStrip(IReadOnlyList<EncoderLcdPanel> panels, int width, int height, int encoderCount)
    {
        // Clamped so the division below never divides by zero; a count of 0 renders one cell.
        encoderCount = Math.Max(1, encoderCount);
        var img = new Image<Rgba32>(width, height, new Rgba32(28, 34, 46));
        // Example: width 800 and count 3 give panelW 266.67, so the cells start at 0, 267 and 533,
        // each 267 wide.
        float panelW = width / (float)encoderCount;
        for (int i = 0; i < encoderCount; i++)
        {
            // Panels beyond encoderCount are ignored.
            EncoderLcdPanel panel = i < panels.Count
                ? panels[i]
                : new EncoderLcdPanel("", false, null, null, "—", "empty");
            int x = (int)Math.Round(i * panelW);
            int w = (int)Math.Round(panelW);
            DrawPanel(img, panel, x, w, height);
        }

        // Thin divider strokes between cells for that stock-hardware feel.
        for (int i = 1; i < encoderCount; i++)
        {
            int x = (int)Math.Round(i * panelW);
            img.Mutate(ctx =>
                ctx.DrawLine(Color.FromRgba(255, 255, 255, 28), 1f, new PointF(x, 4), new PointF(x, height - 4)));
        }

        return img;
    }

    /// <summary>Stable signature of the expected panel content (no time-based blink).</summary>
    public static string Signature(IReadOnlyList<EncoderLcdPanel> panels) =>
        string.Join(';', panels.Select(p => $"{p.Label}|{(p.Active ? 1 : 0)}|{p.ValueText}|{Fmt(p.Value01)}|{Fmt(p.Peak01)}|{p.Kind}"));

    /// <summary>
    /// Two decimals, so values differing by less than about 0.005 can produce the same signature.
    /// </summary>
    private static string Fmt(float? v) => v is null ? "-" : v.Value.ToString("F2");

    private static void DrawPanel(Image<Rgba32> image, EncoderLcdPanel panel, int x, int w, int h)
    {
        var bg = panel.Active ? new Rgba32(30, 58, 95) : new Rgba32(42, 49, 61);
        var fg = panel.Active ? new Rgba32(255, 255, 255) : new Rgba32(200, 208, 218);
        var accent = panel.Active ? new Rgba32(59, 212, 140) : new Rgba32(58, 66, 78);
        var peakColor = new Rgba32(245, 197, 66);

        // Inset by 2 px on every side, with the size floored at 1 px so very small cells still get
        // filled.
        image.Mutate(ctx =>
            ctx.Fill(Color.FromRgba(bg.R, bg.G, bg.B, bg.A), new RectangleF(x + 2, 2, Math.Max(1, w - 4), Math.Max(1, h - 4))));

        var family = Family.Value;
        if (family is not null)
        {
            // Sizes scale with height but have minimums: h=100 gives 18 and 32, while h=40 gives
            // 10 and 14.
            var labelFont = new Font(family.Value, Math.Max(10, h * 0.18f), FontStyle.Bold);
            var valueFont = new Font(family.Value, Math.Max(14, h * 0.32f), FontStyle.Bold);
            var label = Truncate(panel.Label ?? "", 14);
            // Inactive panels always show a dash, whatever their ValueText.
            var value = panel.Active ? (panel.ValueText ?? "") : "—";

            var labelOpts = new RichTextOptions(labelFont)
            {
                Origin = new PointF(x + w / 2f, h * 0.12f),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var valueOpts = new RichTextOptions(valueFont)
            {
                Origin = new PointF(x + w / 2f, h * 0.42f),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            image.Mutate(ctx =>
            {
                ctx.DrawText(labelOpts, label, Color.FromRgba(fg.R, fg.G, fg.B, panel.Active ? (byte)220 : (byte)140));
                ctx.DrawText(valueOpts, value, Color.FromRgba(fg.R, fg.G, fg.B, panel.Active ? (byte)255 : (byte)120));
            });
        }

        // Value meter bar.
        int meterY = h - Math.Max(10, (int)(h * 0.18f));
        // For h=100 the track sits at y=82 and is 10 px tall; it is inset 8 px from each cell edge
        // and is at least 4 px wide.
        int meterH = Math.Max(4, (int)(h * 0.1f));
        int meterX = x + 8;
        int meterW = Math.Max(4, w - 16);
        image.Mutate(ctx =>
            ctx.Fill(Color.FromRgba(255, 255, 255, 18), new RectangleF(meterX, meterY, meterW, meterH)));

        if (panel.Active && panel.Value01 is { } v)
        {
            // Clamped so values outside 0..1 never draw past the track.
            float fill = Math.Clamp(v, 0f, 1f) * meterW;
            image.Mutate(ctx =>
                ctx.Fill(Color.FromRgba(accent.R, accent.G, accent.B, 230), new RectangleF(meterX, meterY, fill, meterH)));
            // Peaks at or below 0.01 draw no marker; the marker is 2 px wide and centred on the
            // peak, extending 1 px above and below the track.
            if (panel.Peak01 is { } p && p > 0.01f)
            {
                float px = meterX + Math.Clamp(p, 0f, 1f) * meterW;
                image.Mutate(ctx =>
                    ctx.Fill(Color.FromRgba(peakColor.R, peakColor.G, peakColor.B, 240), new RectangleF(px - 1, meterY - 1, 2, meterH + 2)));
            }
        }
    }

    /// <summary>
    /// With max 14, a 20-character label becomes its first 13 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..Math.Max(0, max - 1)] + "…";
}
