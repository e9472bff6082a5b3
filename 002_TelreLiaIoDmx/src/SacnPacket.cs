using System.Buffers.Binary;

namespace TelreLia.Io.Dmx;

/// <summary>
/// An E1.31 (sACN) data packet: root layer, framing layer and DMP layer.
/// </summary>
public sealed class SacnPacket
{
    private const int HeaderLength = 126;
    private const uint VectorRootE131Data = 0x00000004;
    private const uint VectorE131DataPacket = 0x00000002;
    private const byte VectorDmpSetProperty = 0x02;
    private const byte DmpAddressAndDataType = 0xA1;

    private static readonly byte[] AcnPacketIdentifier = "ASC-E1.17\0\0\0"u8.ToArray();

    /// <summary>Gets the sender's component identifier.</summary>
    public Guid Cid { get; private init; }

    /// <summary>Gets the sequence number (0–255, wraps).</summary>
    public byte SequenceNumber { get; private init; }

    /// <summary>Gets the universe number (1–63999).</summary>
    public int Universe { get; private init; }

    /// <summary>Gets the DMX slots that follow the start code (at most 512).</summary>
    public byte[] DmxData { get; private init; } = Array.Empty<byte>();

    private uint RootVector { get; init; }
    private uint FramingVector { get; init; }
    private byte DmpVector { get; init; }
    private byte AddressType { get; init; }
    private byte StartCode { get; init; }

    /// <summary>Gets whether every layer marks this as DMX level data with a null start code.</summary>
    public bool IsValidDmxData =>
        RootVector == VectorRootE131Data &&
        FramingVector == VectorE131DataPacket &&
        DmpVector == VectorDmpSetProperty &&
        AddressType == DmpAddressAndDataType &&
        StartCode == 0;

    /// <summary>
    /// Parses a received datagram. Returns null when it is too short or does not carry the ACN
    /// packet identifier.
    /// </summary>
    public static SacnPacket? Parse(byte[] data)
    {
        if (data.Length < HeaderLength) return null;
        var span = data.AsSpan();
        if (!span.Slice(4, 12).SequenceEqual(AcnPacketIdentifier)) return null;

        // The property value count includes the start code.
        var propertyCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(123));
        var slotCount = Math.Clamp(propertyCount - 1, 0, Math.Min(512, data.Length - HeaderLength));

        return new SacnPacket
        {
            RootVector = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(18)),
            Cid = new Guid(span.Slice(22, 16), bigEndian: true),
            FramingVector = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(40)),
            SequenceNumber = data[111],
            Universe = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(113)),
            DmpVector = data[117],
            AddressType = data[118],
            StartCode = data[125],
            DmxData = span.Slice(HeaderLength, slotCount).ToArray(),
        };
    }
}
