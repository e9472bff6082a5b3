/*
 * Renders keys and the encoder LCD strip to images and checks their pixels. It covers label
 * placement and colour, wrapping of long labels within the margins, hex colour parsing and how far
 * each panel's meter fills. Pixels collects the coordinates a predicate accepts, scanning row by
 * row.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TelreLia.Core.Decks;
using TelreLia.Io.Surfaces;

namespace TelreLia.Tests.Surfaces;

public class SurfaceRenderingTests
{
    private static List<Point> Pixels(Image<Rgba32> image, Func<Rgba32, bool> match)
    {
        var points = new List<Point>();
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                if (match(image[x, y])) points.Add(new Point(x, y));
        return points;
    }

    /// <summary>
    /// All three channels must be above 200; the dark background #1e3a5f fails this, so only label
    /// pixels match.
    /// </summary>
    private static bool White(Rgba32 p) => p.R > 200 && p.G > 200 && p.B > 200;

    [Fact]
    public void A_key_label_is_drawn_centred_in_the_text_colour()
    {
        using var key = SurfaceKeyRenderer.RenderControl(
            new DeckStyle { Label = "GO", BgColor = "#1e3a5f", TextColor = "#ffffff" }, null, 72, 72);
        using var unlabelled = SurfaceKeyRenderer.RenderControl(
            new DeckStyle { BgColor = "#1e3a5f", TextColor = "#ffffff" }, null, 72, 72);

        var label = Pixels(key, White);
        Assert.True(label.Count > 80, $"label pixels: {label.Count}");
        Assert.Empty(Pixels(unlabelled, White));
        // The label's mean position must lie within 6 px of the 72 px key's centre at 36 in both
        // axes.
        Assert.InRange(label.Average(p => p.X), 30, 42);
        Assert.InRange(label.Average(p => p.Y), 30, 42);
    }

    [Fact]
    public void A_long_label_shrinks_and_wraps_inside_the_key_margins()
    {
        using var key = SurfaceKeyRenderer.RenderControl(
            new DeckStyle { Label = "HOUSE LIGHTS FULL", BgColor = "#000000", TextColor = "#ffffff" }, null, 72, 72);

        var label = Pixels(key, White);
        Assert.NotEmpty(label);
        // The leftmost label pixel at x 4 or more and the rightmost at 67 or less keep the columns
        // 0-3 and 68-71 clear.
        Assert.InRange(label.Min(p => p.X), 4, 72);
        Assert.InRange(label.Max(p => p.X), 0, 67);
        Assert.True(label.Max(p => p.Y) - label.Min(p => p.Y) > 20, "wrapped onto more than one line");
    }

    [Fact]
    public void Colours_take_six_or_three_hex_digits_and_fall_back_otherwise()
    {
        var fallback = new Rgba32(1, 2, 3);
        // Three digits are doubled, so #0af reads as 00 aa ff = 0, 170, 255. Six digits are read
        // in pairs, so 12 34 56 = 18, 52, 86. Eight digits or non-hex characters give the
        // fallback.
        Assert.Equal(new Rgba32(0, 170, 255), SurfaceKeyRenderer.ParseColor("#0af", fallback));
        Assert.Equal(new Rgba32(18, 52, 86), SurfaceKeyRenderer.ParseColor("123456", fallback));
        Assert.Equal(fallback, SurfaceKeyRenderer.ParseColor("#11223344", fallback));
        Assert.Equal(fallback, SurfaceKeyRenderer.ParseColor("#zzz", fallback));
    }

    [Fact]
    public void The_lcd_strip_meters_fill_to_each_active_panels_value()
    {
        var panels = new List<EncoderLcdPanel>
        {
            new("Master", true, 0.5f, null, "50%", "level"),
            new("Music", false, 0.9f, null, "90%", "level"),
        };

        // A 400 px width and two panels give two 200 px cells. At value 0.5 the track from x 8 to
        // 192 fills to about x 100, so x 48 is green and x 148 is not.
        using var strip = SurfaceEncoderLcdRenderer.RenderStrip(panels, 400, 100, 2);

        // Meter track of a 200 px cell: x 8..192, y 82..92; the accent green fills an active meter.
        static bool Green(Rgba32 p) => p.G > 150 && p.R < 100;
        const int y = 87;
        Assert.True(Green(strip[8 + 40, y]));
        Assert.False(Green(strip[8 + 140, y]));
        Assert.False(Green(strip[200 + 8 + 40, y])); // inactive panels show no value
    }
}
