/*
 * Stamps a frame identity (generator id, frame number, UTC ticks) into a BGRA buffer and reads it
 * back. Write packs an 86-byte header, guarded by a 32-bit FNV-1a checksum, and paints each byte
 * as one pixel of row 0. TryRead takes the green channel of those pixels, checks magic and
 * checksum, then unpacks the fields.
 */
using System.Buffers.Binary;
using System.Text;

namespace TelreLia.Core.Media.TestPatterns;

/// <summary>
/// Grayscale byte watermark in the first 86 BGRA pixels of row 0 (alpha=255, R=G=B=byte value).
/// </summary>
public static class VideoFrameIdentity
{
    public const uint Magic = 0x46565042; // "BPVF" LE
    public const int HeaderBytes = 86;

    public static void Write(
        Span<byte> bgra,
        int width,
        int height,
        string generatorId,
        uint frameNumber,
        long utcTicks)
    {
        if (width < 8 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(width), "Identity watermark needs at least 8×1 BGRA");

        byte[] idBytes = Encoding.UTF8.GetBytes(generatorId);
        if (idBytes.Length > 64)
            throw new ArgumentException("generatorId UTF-8 must be ≤ 64 bytes", nameof(generatorId));

        // Layout: bytes 0–3 magic, 4–5 id length, 6–69 id padded to 64 bytes, 70–73 frame number,
        // 74–81 ticks, 82–85 checksum of bytes 0–81, all little-endian.
        Span<byte> header = stackalloc byte[HeaderBytes];
        // Clearing zeroes the unused id bytes, so the checksum depends only on the written fields.
        header.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], (ushort)idBytes.Length);
        idBytes.CopyTo(header[6..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[70..], frameNumber);
        BinaryPrimitives.WriteInt64LittleEndian(header[74..], utcTicks);
        uint crc = ComputeChecksum(header[..82]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[82..], crc);

        int needBytes = HeaderBytes;
        if (width < needBytes)
            throw new ArgumentOutOfRangeException(nameof(width), $"Need width ≥ {needBytes} to hold identity watermark");
        // Header byte i goes to buffer offset i*4, so the buffer needs at least 344 bytes; with a
        // width of 86 or more, every pixel stays in row 0.
        for (int i = 0; i < needBytes; i++)
        {
            int p = i * 4;
            byte v = header[i];
            bgra[p + 0] = v;
            bgra[p + 1] = v;
            bgra[p + 2] = v;
            bgra[p + 3] = 255;
        }
    }

    public static bool TryRead(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        out string generatorId,
        out uint frameNumber,
        out long utcTicks)
    {
        generatorId = string.Empty;
        frameNumber = 0;
        utcTicks = 0;
        int needBytes = HeaderBytes;
        // Short or small input returns false instead of throwing, and the out values stay empty or
        // zero.
        if (width < needBytes || height < 1 || bgra.Length < needBytes * 4)
            return false;

        Span<byte> header = stackalloc byte[HeaderBytes];
        // Offset +1 is green; Write puts the same byte in blue, green and red, so any of them
        // would do.
        for (int i = 0; i < needBytes; i++)
            header[i] = bgra[i * 4 + 1];

        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
            return false;
        uint storedCrc = BinaryPrimitives.ReadUInt32LittleEndian(header[82..]);
        uint calcCrc = ComputeChecksum(header[..82]);
        if (storedCrc != calcCrc)
            return false;

        ushort idLen = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
        // Without this bound, a length above 64 from matching but foreign data would slice past
        // the id field or past the header.
        if (idLen > 64)
            return false;
        generatorId = Encoding.UTF8.GetString(header.Slice(6, idLen));
        frameNumber = BinaryPrimitives.ReadUInt32LittleEndian(header[70..]);
        utcTicks = BinaryPrimitives.ReadInt64LittleEndian(header[74..]);
        return true;
    }

    private static uint ComputeChecksum(ReadOnlySpan<byte> data)
    {
        const uint FnvPrime = 16777619;
        const uint FnvOffset = 2166136261;
        uint h = FnvOffset;
        foreach (byte b in data)
        {
            h ^= b;
            h *= FnvPrime;
        }
        return h;
    }
}
