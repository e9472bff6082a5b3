/*
 * Tests NdiFrameCompositor.Compose, which places a BGRA source picture into an output frame by
 * fit, fill or scale around an anchor and keys or fills the bars, and LostFrame, which chooses the
 * frame to send once the source is gone. Solid builds frames of one colour, and Px reads a single
 * pixel back as a (B, G, R, A) tuple, so each assertion checks one chosen pixel of the result.
 */
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.Intercom;

public class NdiFrameCompositorTests
{
    /// <summary>A BGRA frame whose every pixel is (b, g, r, a).</summary>
    private static byte[] Solid(int w, int h, byte b, byte g, byte r, byte a = 255)
    {
        // Four bytes per pixel, so a 4x2 frame takes 32 bytes.
        var frame = new byte[w * h * 4];
        for (var i = 0; i < frame.Length; i += 4) (frame[i], frame[i + 1], frame[i + 2], frame[i + 3]) = (b, g, r, a);
        return frame;
    }

    private static (byte B, byte G, byte R, byte A) Px(byte[] frame, int w, int x, int y)
    {
        // Row-major offset: pixel (2, 1) of a 4-wide frame starts at (1 * 4 + 2) * 4 = 24.
        var o = (y * w + x) * 4;
        return (frame[o], frame[o + 1], frame[o + 2], frame[o + 3]);
    }

    [Fact]
    public void Fit_letterboxes_at_the_anchor_with_opaque_or_keyed_bars()
    {
        // A 4x2 red picture into 4x4: two rows of picture, two rows of bars.
        var red = Solid(4, 2, 0, 0, 255, 128);

        // A 2:1 picture in a square 4x4 output keeps its 4x2 size; centred, it takes rows 1 and 2
        // and leaves rows 0 and 3 as opaque black bars, and unkeyed output turns the picture's
        // alpha of 128 into 255.
        var middle = NdiFrameCompositor.Compose(red, 4, 2, 4, 4, "fit", "middle-center", keyed: false);
        Assert.Equal((0, 0, 0, 255), Px(middle, 4, 0, 0));
        Assert.Equal((0, 0, 255, 255), Px(middle, 4, 2, 1));
        Assert.Equal((0, 0, 255, 255), Px(middle, 4, 2, 2));
        Assert.Equal((0, 0, 0, 255), Px(middle, 4, 3, 3));

        // Keyed output keeps the picture's alpha 128 and makes the bars fully transparent; the top
        // anchor puts the picture in rows 0 and 1.
        var top = NdiFrameCompositor.Compose(red, 4, 2, 4, 4, "contain", "top", keyed: true);
        Assert.Equal((0, 0, 255, 128), Px(top, 4, 0, 0));
        Assert.Equal((0, 0, 0, 0), Px(top, 4, 0, 2));
    }

    [Fact]
    public void Fill_crops_by_the_anchor_and_scale_stretches()
    {
        // Left half blue, right half green, 4x2; output 2x2.
        var src = Solid(4, 2, 255, 0, 0);
        // Columns 2 and 3 turn green by setting blue to 0 and green to 255; red stays 0 and alpha
        // stays 255.
        for (var y = 0; y < 2; y++)
            for (var x = 2; x < 4; x++)
                (src[(y * 4 + x) * 4], src[(y * 4 + x) * 4 + 1]) = (0, 255);

        // Fill keeps the 4x2 source at full height and crops two of its four columns; the left
        // anchor keeps the blue columns 0 and 1.
        var left = NdiFrameCompositor.Compose(src, 4, 2, 2, 2, "fill", "middle-left", keyed: false);
        Assert.All(Enumerable.Range(0, 4), i => Assert.Equal((255, 0, 0, 255), Px(left, 2, i % 2, i / 2)));
        var right = NdiFrameCompositor.Compose(src, 4, 2, 2, 2, "cover", "right", keyed: false);
        Assert.Equal((0, 255, 0, 255), Px(right, 2, 0, 0));

        // Scale ignores the anchor and squeezes the width, so output column 0 comes from the blue
        // half and column 1 from the green half.
        var stretched = NdiFrameCompositor.Compose(src, 4, 2, 2, 2, "scale", "middle-left", keyed: false);
        Assert.Equal((255, 0, 0, 255), Px(stretched, 2, 0, 1));
        Assert.Equal((0, 255, 0, 255), Px(stretched, 2, 1, 1));
    }

    [Fact]
    public void Lost_source_modes_pick_the_frame_sent()
    {
        var last = Solid(2, 2, 200, 100, 50);

        Assert.Null(NdiFrameCompositor.LostFrame("stopTransmitting", last, 2, 2, 0));
        // Hold returns a copy with the same bytes, not the caller's array.
        var held = NdiFrameCompositor.LostFrame("hold", last, 2, 2, 1)!;
        Assert.Equal(last, held);
        Assert.NotSame(last, held);
        // At 0.5 each colour channel is halved, 200, 100, 50 becoming 100, 50, 25, while alpha
        // stays 255.
        Assert.Equal((100, 50, 25, 255), Px(NdiFrameCompositor.LostFrame("fadeToBlack", last, 2, 2, 0.5)!, 2, 1, 1));
        Assert.Equal((0, 0, 0, 255), Px(NdiFrameCompositor.LostFrame("fade", last, 2, 2, 1)!, 2, 0, 0));
        // The held frame is 2x2 but the requested output is 4x4, and the asserted pixel is black.
        Assert.Equal((0, 0, 0, 255), Px(NdiFrameCompositor.LostFrame("holdLastFrame", last, 4, 4, 0)!, 4, 3, 3));
        Assert.Equal((0, 0, 0, 255), Px(NdiFrameCompositor.LostFrame("black", last, 2, 2, 0)!, 2, 0, 0));

        // Bars need no last frame; on an 8x1 frame the first pixel is light grey and the last is
        // black.
        var bars = NdiFrameCompositor.LostFrame("bars", null, 8, 1, 0)!;
        Assert.Equal((192, 192, 192, 255), Px(bars, 8, 0, 0));
        Assert.Equal((0, 0, 0, 255), Px(bars, 8, 7, 0));
    }
}
