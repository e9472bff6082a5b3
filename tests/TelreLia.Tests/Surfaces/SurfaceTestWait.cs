/*
 * Polling and image helpers for the surface tests: UntilAsync waits on a condition, and MeanLuma
 * measures brightness to compare key images.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace TelreLia.Tests.Surfaces;

internal static class SurfaceTestWait
{
    /// <summary>Polls <paramref name="condition"/> until it holds; fails after five seconds.</summary>
    public static async Task UntilAsync(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // The condition is checked before the deadline, so one already true returns at once.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail($"Timed out waiting for {what}");
            await Task.Delay(10);
        }
    }

    /// <summary>Mean brightness of all pixels, 0-255.</summary>
    public static double MeanLuma(Image<Rgba32> image)
    {
        double sum = 0;
        image.ProcessPixelRows(rows =>
        {
            // Uses the Rec. 601 luma weights. The sum is divided by the pixel count, so an empty
            // image gives NaN.
            for (var y = 0; y < rows.Height; y++)
                foreach (var p in rows.GetRowSpan(y))
                    sum += (0.299 * p.R) + (0.587 * p.G) + (0.114 * p.B);
        });
        return sum / (image.Width * image.Height);
    }
}
