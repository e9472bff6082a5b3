/*
 * Splits a premultiplied BGRA frame into two opaque BGRA frames, a fill carrying the colour and a
 * mask carrying the alpha as gray. Composite then recombines them by writing the mask's BT.601
 * luma into the fill's alpha byte. Track names are classed as mask or fill either by an exact name
 * or by an embedded key=value substring, and a name matching both is treated as mask.
 * SplitFillAndMask and Composite both reject non-positive dimensions and buffers shorter than
 * width×height×4, and they read only the first width×height×4 bytes.
 */
namespace TelreLia.Core.Intercom;
using System.Linq;

/// <summary>
/// True-alpha split helpers (dual video tracks off one capture).
/// `video` fill + `mask` luminance compose back to BGRA when both tracks are subscribed.
/// </summary>
public static class WebRtcAlpha
{
    /// <summary>
    /// Exact track names, which IsMaskTrack and IsFillTrack match without regard to case.
    /// </summary>
    public const string FillTrackName = "video";
    public const string MaskTrackName = "mask";
    public const string AudioTrackName = "audio";

    /// <summary>Track-name attribute on the native source when split is enabled.</summary>
    public const string AttributeKey = "bps.alpha";
    /// <summary>
    /// These values are joined to AttributeKey as "bps.alpha=fill" or "bps.alpha=mask" and searched
    /// for inside a track name.
    /// </summary>
    public const string FillValue = "fill";
    public const string MaskValue = "mask";
    public const string AttributeEnabled = "1";

    public static bool IsMaskTrack(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.Equals(MaskTrackName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Falls back to a substring search, so a longer name such as "cam bps.alpha=mask" also
        // counts as a mask.
        return name.Contains($"{AttributeKey}={MaskValue}", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFillTrack(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // The mask test runs first, so a name holding both attribute substrings is classed only as
        // mask.
        if (IsMaskTrack(name))
        {
            return false;
        }

        if (name.Equals(FillTrackName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The bare value "fill" is accepted as an exact name too; the bare "mask" is already
        // covered by MaskTrackName.
        if (name.Equals(FillValue, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return name.Contains($"{AttributeKey}={FillValue}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>BT.601 luma, 0..255.</summary>
    public static byte Luma(byte b, byte g, byte r)
    {
        // The weights sum to 1.0, so white gives 255 and adding 0.5 rounds to the nearest value.
        // For example, pure red (r = 255) gives 76.245, which rounds to 76.
        var y = 0.114 * b + 0.587 * g + 0.299 * r;
        return (byte)Math.Clamp((int)(y + 0.5), 0, 255);
    }

    /// <summary>
    /// Split a premultiplied BGRA capture into fill (full RGB, opaque alpha byte)
    /// and mask (grayscale alpha as BGRA with opaque alpha byte).
    /// </summary>
    public static void SplitFillAndMask(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        out byte[] fill,
        out byte[] mask)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Expected byte count, e.g. a 2×2 frame needs 16 bytes; any extra bytes at the end of bgra
        // are ignored.
        var expected = width * height * 4;
        if (bgra.Length < expected)
        {
            throw new ArgumentException("BGRA buffer is smaller than width×height×4", nameof(bgra));
        }

        fill = new byte[expected];
        mask = new byte[expected];
        // The fill starts as an exact copy, so its colour bytes stay premultiplied; the loop below
        // only forces its alpha byte to opaque.
        bgra.Slice(0, expected).CopyTo(fill);

        for (var offset = 0; offset < expected; offset += 4)
        {
            // The alpha goes into all three colour bytes, so Composite's luma recovers the same
            // value. For example, alpha 128 gives 0.114·128 + 0.587·128 + 0.299·128 = 128.
            var premulA = bgra[offset + 3];
            fill[offset + 3] = 255;
            mask[offset] = premulA;
            mask[offset + 1] = premulA;
            mask[offset + 2] = premulA;
            mask[offset + 3] = 255;
        }
    }

    /// <summary>
    /// Compose fill + mask into one BGRA buffer whose alpha is the mask luminance.
    /// Mask luminance is nearest-neighbor sampled when dimensions differ.
    /// </summary>
    public static byte[] Composite(
        ReadOnlySpan<byte> fill,
        int fillWidth,
        int fillHeight,
        ReadOnlySpan<byte> mask,
        int maskWidth,
        int maskHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fillWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fillHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maskWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maskHeight);

        var fillLen = fillWidth * fillHeight * 4;
        var maskLen = maskWidth * maskHeight * 4;
        if (fill.Length < fillLen)
        {
            throw new ArgumentException("Fill buffer is smaller than width×height×4", nameof(fill));
        }

        if (mask.Length < maskLen)
        {
            throw new ArgumentException("Mask buffer is smaller than width×height×4", nameof(mask));
        }

        var output = new byte[fillLen];
        fill.Slice(0, fillLen).CopyTo(output);

        var sameSize = maskWidth == fillWidth && maskHeight == fillHeight;
        for (var y = 0; y < fillHeight; y++)
        {
            // Nearest-neighbour row by floor scaling, computed in long so the product cannot
            // overflow int. For example, with fill height 1080 and mask height 540, row 1079 maps
            // to 539.
            var maskY = sameSize ? y : (int)((long)y * maskHeight / fillHeight);
            for (var x = 0; x < fillWidth; x++)
            {
                var maskX = sameSize ? x : (int)((long)x * maskWidth / fillWidth);
                var maskOffset = (maskY * maskWidth + maskX) * 4;
                // The mask's colour bytes are reduced to luma, and that value replaces the fill's
                // alpha byte; the fill's colour bytes stay as copied.
                var premulA = Luma(mask[maskOffset], mask[maskOffset + 1], mask[maskOffset + 2]);

                var fillOffset = (y * fillWidth + x) * 4;
                output[fillOffset + 3] = premulA;
            }
        }

        return output;
    }
}
