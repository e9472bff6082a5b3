using System;
using System.Runtime.InteropServices;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Converts the NDI receiver's video buffers to BGRA32 top-down, in a way
/// that does NOT depend on the capture color format being honoured.
///
/// The receiver is created with <c>color_format = BGRA</c>, but the buffer may still
/// arrive as <c>UYVY</c> / <c>RGBA</c> / <c>BGRX</c>, so each FourCC is handled explicitly.
/// </summary>
public static class NdiPixelConvert
{
    /// <summary>
    /// Each value is the four ASCII codes read as a little-endian uint, so 'B' sits in the low
    /// byte.
    /// </summary>
    public const uint FourCcBgra = 0x41524742; // 'BGRA'
    public const uint FourCcBgrx = 0x58524742; // 'BGRX'
    public const uint FourCcRgba = 0x41424752; // 'RGBA'
    public const uint FourCcRgbx = 0x58424752; // 'RGBX'
    public const uint FourCcUyvy = 0x59565955; // 'UYVY'
    public const uint FourCcUyva = 0x41565955; // 'UYVA' (alpha plane beyond UYVY pitch)

    /// <summary>Capture color format index for BGRA in the vendored SDK.</summary>
    public const int RecvColorFormatBgra = 0;

    /// <summary>
    /// Decode <paramref name="data"/> (top-down, <paramref name="width"/> ×
    /// <paramref name="height"/>, <paramref name="stride"/> bytes per row) into tight
    /// BGRA32. Unknown formats are assumed to already be BGRA and copied verbatim.
    /// </summary>
    public static byte[] ToBgra(IntPtr data, int width, int height, int stride, uint fourCc)
    {
        // Returns an empty array on invalid input; the caller treats that as a failed convert.
        if (data == IntPtr.Zero || width <= 0 || height <= 0) return Array.Empty<byte>();

        // The output is always tightly packed, so 1920×1080 gives 8,294,400 bytes whatever the
        // source stride.
        var dst = new byte[width * height * 4];
        // UYVY packs 2 bytes per pixel and the 4-byte formats pack 4; the value is used only when
        // the reported stride is zero.
        var packedRow = fourCc is FourCcUyva or FourCcUyvy ? System.Math.Max(2, width * 2) : System.Math.Max(4, width * 4);
        if (stride <= 0) stride = packedRow;  // NDI sometimes reports 0 for tightly packed

        for (var y = 0; y < height; y++)
        {
            // UYVA rows are read like UYVY; the alpha data after the UYVY rows is ignored, and the
            // output is opaque.
            var srcRow = data + y * stride;
            var dstOff = y * width * 4;

            switch (fourCc)
            {
                case FourCcBgra:
                case FourCcBgrx:
                    CopyBgraRow(srcRow, dst, dstOff, width, forceOpaque: fourCc == FourCcBgrx);
                    break;
                case FourCcRgba:
                case FourCcRgbx:
                    CopyRgbaRow(srcRow, dst, dstOff, width);
                    break;
                case FourCcUyva:
                case FourCcUyvy:
                    CopyUyvyRow(srcRow, dst, dstOff, width);
                    break;
                default:
                    // Already 4-byte; treat as BGRA.
                    CopyBgraRow(srcRow, dst, dstOff, width, forceOpaque: false);
                    break;
            }
        }
        return dst;
    }

    private static void CopyBgraRow(IntPtr src, byte[] dst, int dstOff, int width, bool forceOpaque)
    {
        Marshal.Copy(src, dst, dstOff, width * 4);
        if (!forceOpaque) return;
        // BGRX's fourth byte is padding, so alpha is forced to 255.
        for (var x = 0; x < width; x++) dst[dstOff + x * 4 + 3] = 255;
    }

    private static void CopyRgbaRow(IntPtr src, byte[] dst, int dstOff, int width)
    {
        var tmp = new byte[width * 4];
        Marshal.Copy(src, tmp, 0, tmp.Length);
        for (var x = 0; x < width; x++)
        {
            var s = x * 4;
            var d = dstOff + s;
            dst[d] = tmp[s + 2];
            dst[d + 1] = tmp[s + 1];
            dst[d + 2] = tmp[s];
            // A zero alpha is read as opaque, so RGBX padding filled with zeros does not produce
            // an invisible frame.
            dst[d + 3] = tmp[s + 3] == 0 ? (byte)255 : tmp[s + 3];
        }
    }

    // UYVY: 4 bytes per horizontal pair (U, Y0, V, Y1).
    private static void CopyUyvyRow(IntPtr src, byte[] dst, int dstOff, int width)
    {
        var tmp = new byte[width * 2];
        Marshal.Copy(src, tmp, 0, tmp.Length);
        // Each pair of pixels shares one U and one V sample. On an odd width, the last pixel
        // reuses Y0 and has no partner to write.
        for (var x = 0; x < width; x += 2)
        {
            var i = x * 2;
            var u = tmp[i] - 128;
            var y0 = tmp[i + 1];
            var v = i + 2 < tmp.Length ? tmp[i + 2] - 128 : 0;
            var y1 = x + 1 < width ? tmp[i + 3] : y0;
            WriteYuv(dst, dstOff + x * 4, y0, u, v);
            if (x + 1 < width) WriteYuv(dst, dstOff + (x + 1) * 4, y1, u, v);
        }
    }

    private static void WriteYuv(byte[] dst, int o, int y, int u, int v)
    {
        // These are the BT.601 full-range coefficients with U and V centred on 128. Y=128, U=V=0
        // gives mid grey (128,128,128).
        var r = y + (int)(1.402f * v);
        var g = y - (int)(0.344f * u + 0.714f * v);
        var b = y + (int)(1.772f * u);
        dst[o] = Clamp(b);
        dst[o + 1] = Clamp(g);
        dst[o + 2] = Clamp(r);
        dst[o + 3] = 255;
    }

    private static byte Clamp(int v) => (byte)Math.Clamp(v, 0, 255);
}
