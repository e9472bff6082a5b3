using System.Buffers.Binary;

namespace TelreLia.Io.Audio.Aes67;

/// <summary>
/// Raw RTP packet helpers for the AES67 profile: 12-byte header (V=2, P=0, X=0, CC=0),
/// then an L24 big-endian PCM payload. No header extensions, no CSRC — strictly
/// the AES67-2015 baseline.
/// </summary>
public static class RtpPacket
{
    public const int HeaderSize = 12;

    /// <summary>Write the 12-byte RTP header into <paramref name="dest"/>.</summary>
    public static void WriteHeader(
        Span<byte> dest,
        byte payloadType,
        ushort sequenceNumber,
        uint rtpTimestamp,
        uint ssrc)
    {
        // Only the first 12 bytes are written; the payload region is left to the caller.
        if (dest.Length < HeaderSize)
            throw new ArgumentException($"RTP header destination must be at least {HeaderSize} bytes", nameof(dest));

        // V = 2 (<<6), P = 0, X = 0, CC = 0 → 0x80
        dest[0] = 0x80;
        // M = 0 in the high bit; PT packs the 7-bit payload-type value with M at bit 7
        dest[1] = (byte)(payloadType & 0x7F);
        BinaryPrimitives.WriteUInt16BigEndian(dest[2..4], sequenceNumber);
        BinaryPrimitives.WriteUInt32BigEndian(dest[4..8], rtpTimestamp);
        BinaryPrimitives.WriteUInt32BigEndian(dest[8..12], ssrc);
    }

    /// <summary>
    /// Parse an RTP packet header. Returns false if the packet is too short or the
    /// version field isn't 2. CSRC entries and a header extension are skipped when
    /// computing <paramref name="payloadOffset"/>.
    /// </summary>
    public static bool TryParseHeader(
        ReadOnlySpan<byte> packet,
        out byte payloadType,
        out ushort sequenceNumber,
        out uint rtpTimestamp,
        out uint ssrc,
        out int payloadOffset)
    {
        payloadType = 0; sequenceNumber = 0; rtpTimestamp = 0; ssrc = 0; payloadOffset = 0;
        if (packet.Length < HeaderSize) return false;

        int version = packet[0] >> 6;
        if (version != 2) return false;

        int cc = packet[0] & 0x0F;
        bool extension = (packet[0] & 0x10) != 0;

        payloadType = (byte)(packet[1] & 0x7F);
        sequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(packet[2..4]);
        rtpTimestamp = BinaryPrimitives.ReadUInt32BigEndian(packet[4..8]);
        ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet[8..12]);

        // CC is the low four bits, so up to 15 CSRC entries (60 bytes) are skipped.
        payloadOffset = HeaderSize + cc * 4;
        if (extension)
        {
            // Skip the extension header: 2-byte profile + 2-byte length (in 32-bit words)
            if (packet.Length < payloadOffset + 4) return false;
            ushort extLen = BinaryPrimitives.ReadUInt16BigEndian(packet[(payloadOffset + 2)..(payloadOffset + 4)]);
            // extLen counts 32-bit words after the 4-byte extension header; for example, extLen 2
            // skips 12 bytes.
            payloadOffset = payloadOffset + (4 + extLen * 4);
        }
        // A packet that is exactly header length is valid and yields an empty payload.
        return packet.Length >= payloadOffset;
    }

    /// <summary>
    /// Decode 24-bit signed big-endian L24 samples into normalised float32 frames [-1, 1].
    /// Caller owns <paramref name="dest"/> sizing — it must hold at least
    /// <c>payload.Length / 3</c> floats.
    /// </summary>
    public static int DecodeL24AsFloats(ReadOnlySpan<byte> payload, Span<float> dest)
    {
        // If dest is too small, trailing samples are silently dropped rather than throwing an
        // error.
        int count = Math.Min(payload.Length / 3, dest.Length);
        for (int i = 0; i < count; i++)
        {
            int b = i * 3;
            // The bytes are placed in the top 24 bits, then an arithmetic shift right fills in the
            // sign; for example, bytes 0xFF 0xFF 0xFF decode to -1.
            int sample24 = (payload[b] << 24 | payload[b + 1] << 16 | payload[b + 2] << 8) >> 8;
            // arithmetic shift right by 8 to sign-extend the 24-bit value into int
            dest[i] = sample24 >= 0 ? sample24 / 8388607f : sample24 / 8388608f;
        }
        return count;
    }

    /// <summary>Encode normalised float32 frames into L24 big-endian bytes.</summary>
    public static void EncodeFloatsAsL24(ReadOnlySpan<float> samples, Span<byte> dest)
    {
        if (dest.Length < samples.Length * 3)
            throw new ArgumentException("Destination too small for L24-encoded samples", nameof(dest));
        for (int i = 0; i < samples.Length; i++)
        {
            float clamped = Math.Clamp(samples[i], -1f, 1f);
            // This mirrors the decode scaling, so a round trip of a full-scale value is exact.
            int value = clamped >= 0
                ? (int)Math.Round(clamped * 8388607f)
                : (int)Math.Round(clamped * 8388608.0);
            if (value > 8388607) value = 8388607;
            else if (value < -8388608) value = -8388608;

            int b = i * 3;
            dest[b]     = (byte)((value >> 16) & 0xFF);
            dest[b + 1] = (byte)((value >>  8) & 0xFF);
            dest[b + 2] = (byte)(value & 0xFF);
        }
    }
}
