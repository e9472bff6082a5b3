using System.Runtime.InteropServices;
using TelreLia.Io.Media.Ingest;

namespace TelreLia.Tests.Media;

public sealed class NdiPixelConvertTests
{
    private static byte[] Convert(byte[] src, int width, int height, int stride, uint fourCc)
    {
        var handle = GCHandle.Alloc(src, GCHandleType.Pinned);
        try { return NdiPixelConvert.ToBgra(handle.AddrOfPinnedObject(), width, height, stride, fourCc); }
        finally { handle.Free(); }
    }

    [Fact]
    public void Uyvy_DecodesGreyAndColourPairs()
    {
        // Pair 1: mid grey; pair 2: Y=81 U=90 V=240 is BT.601 red.
        var src = new byte[] { 128, 128, 128, 128, 90, 81, 240, 81 };
        var bgra = Convert(src, 4, 1, 8, NdiPixelConvert.FourCcUyvy);

        Assert.Equal(new byte[] { 128, 128, 128, 255, 128, 128, 128, 255 }, bgra[..8]);
        Assert.InRange(bgra[10], 230, 255); // R
        Assert.InRange(bgra[9], 0, 25);     // G
        Assert.InRange(bgra[8], 0, 25);     // B
    }

    [Fact]
    public void FourByteFormats_SwapChannelsFixAlphaAndHonourStride()
    {
        // Two rows of one pixel, each row padded to 8 bytes.
        var rgbx = new byte[] { 10, 20, 30, 0, 99, 99, 99, 99, 40, 50, 60, 128, 99, 99, 99, 99 };
        Assert.Equal(new byte[] { 30, 20, 10, 255, 60, 50, 40, 128 }, Convert(rgbx, 1, 2, 8, NdiPixelConvert.FourCcRgbx));

        var bgrx = new byte[] { 1, 2, 3, 0, 4, 5, 6, 7 };
        Assert.Equal(new byte[] { 1, 2, 3, 255, 4, 5, 6, 255 }, Convert(bgrx, 2, 1, 0, NdiPixelConvert.FourCcBgrx));
        Assert.Equal(new byte[] { 1, 2, 3, 0, 4, 5, 6, 7 }, Convert(bgrx, 2, 1, 0, NdiPixelConvert.FourCcBgra));
    }

    [Fact]
    public void InvalidInput_GivesAnEmptyFrame()
    {
        Assert.Empty(NdiPixelConvert.ToBgra(IntPtr.Zero, 4, 4, 16, NdiPixelConvert.FourCcBgra));
        Assert.Empty(Convert(new byte[16], 0, 4, 16, NdiPixelConvert.FourCcBgra));
    }
}
