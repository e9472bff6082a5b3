using System.Buffers.Binary;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Base class for Art-Net packets.
/// </summary>
public abstract class ArtNetPacket
{
    /// <summary>Gets the Art-Net protocol version (always 14).</summary>
    public ushort ProtocolVersion { get; set; } = ArtNetConstants.ProtocolVersion;
    
    /// <summary>Gets the packet operation code.</summary>
    public abstract ushort OpCode { get; }

    /// <summary>Serializes the packet to a byte array.</summary>
    public abstract byte[] ToBytes();

    /// <summary>Parses raw bytes into an ArtNetPacket instance.</summary>
    /// <param name="data">Raw packet data.</param>
    /// <returns>Parsed packet, or <see langword="null"/> if invalid.</returns>
    public static ArtNetPacket? Parse(ReadOnlySpan<byte> data)
    {
        // 10 bytes is the minimum needed to hold the 8-byte ID and the 2-byte opcode.
        if (data.Length < 10) return null;
        
        // Check Art-Net ID "Art-Net\0"
        if (!data.Slice(0, 8).SequenceEqual(ArtNetConstants.ArtNetId))
            return null;
        
        // The opcode is little-endian, while the protocol version and length fields are
        // big-endian.
        var opCode = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8));
        return opCode switch
        {
            ArtNetConstants.OpCodeArtDmx => ArtDmxPacket.ParseDmx(data),
            ArtNetConstants.OpCodeArtPoll => ArtPollPacket.ParsePoll(data),
            ArtNetConstants.OpCodeArtPollReply => ArtPollReplyPacket.ParseReply(data),
            _ => null
        };
    }

    /// <summary>Writes the Art-Net header to a span.</summary>
    /// <param name="span">Target span.</param>
    protected void WriteHeader(Span<byte> span)
    {
        ArtNetConstants.ArtNetId.CopyTo(span);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(8), OpCode);
    }
}

/// <summary>
/// Art-DMX packet containing 512 bytes of DMX channel data.
/// </summary>
public class ArtDmxPacket : ArtNetPacket
{
    /// <summary>Gets the operation code (Art-DMX).</summary>
    public override ushort OpCode => ArtNetConstants.OpCodeArtDmx;
    
    /// <summary>Gets or sets the sequence number (0–255).</summary>
    public byte Sequence { get; set; }
    
    /// <summary>Gets or sets the physical port (0–3).</summary>
    public byte Physical { get; set; }
    
    /// <summary>Gets or sets the 16-bit port address (net + subnet + universe).</summary>
    public ushort PortAddress { get; set; }
    
    /// <summary>Gets the Art-Net universe number (1-based).</summary>
    public int Universe => ArtNetConstants.PortAddressToUniverse(PortAddress);
    
    /// <summary>Gets or sets the 512-byte DMX data.</summary>
    public byte[] DmxData { get; set; } = new byte[512];

    /// <summary>Parses an Art-DMX packet from raw bytes.</summary>
    /// <param name="data">Raw packet data.</param>
    /// <returns>Parsed packet, or <see langword="null"/> if invalid.</returns>
    internal static ArtDmxPacket? ParseDmx(ReadOnlySpan<byte> data)
    {
        // 18 bytes is the header up to and including the length field, before any channel data.
        if (data.Length < 18) return null;
        
        var packet = new ArtDmxPacket
        {
            // Protocol version at offset 10 (high byte, low byte)
            ProtocolVersion = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(10)),
            // Sequence at offset 12
            Sequence = data[12],
            // Physical at offset 13
            Physical = data[13],
            // PortAddress at offset 14 (16-bit little endian)
            PortAddress = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(14))
        };
        
        // Data length at offset 16 (high byte, low byte, big endian)
        var dataLength = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(16));
        // A declared length above 512 is clamped to 512, so oversized payloads are truncated.
        dataLength = Math.Min(dataLength, (ushort)512);
        
        // If the buffer is shorter than the declared length, the data is ignored and DmxData stays
        // 512 zero bytes, while the header fields are still returned.
        if (data.Length >= 18 + dataLength)
        {
            var dmxData = data.Slice(18, dataLength).ToArray();
            // Ensure 512 bytes
            if (dmxData.Length < 512)
                Array.Resize(ref dmxData, 512);
            packet.DmxData = dmxData;
        }
        
        return packet;
    }

    /// <summary>Serializes to byte array.</summary>
    /// <returns>Serialized packet.</returns>
    public override byte[] ToBytes()
    {
        // Calculate data length (must be even and ≤ 512)
        int dataLen = Math.Min(DmxData.Length, 512);
        // An odd count is rounded up. Example: 3 bytes give a length field of 4, and the pad byte
        // is zero from the fresh array.
        if (dataLen % 2 != 0) dataLen++; // Pad to even
        
        // The array is allocated zeroed, so any unwritten bytes stay zero.
        var packet = new byte[18 + dataLen];
        var span = packet.AsSpan();
        
        // Header
        WriteHeader(span);
        
        // Protocol version (high byte)
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(10), ProtocolVersion);
        
        // Sequence
        span[12] = Sequence;
        
        // Physical
        span[13] = Physical;
        
        // Port address
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(14), PortAddress);
        
        // Data length
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(16), (ushort)dataLen);
        
        // DMX data
        DmxData.AsSpan(0, Math.Min(DmxData.Length, dataLen)).CopyTo(span.Slice(18));
        
        return packet;
    }
}

/// <summary>
/// Art-Poll packet used to discover Art-Net nodes on the network.
/// </summary>
public class ArtPollPacket : ArtNetPacket
{
    /// <summary>Gets the operation code (Art-Poll).</summary>
    public override ushort OpCode => ArtNetConstants.OpCodeArtPoll;
    
    /// <summary>Gets or sets Talk-To-Me flags.</summary>
    public byte TalkToMe { get; set; }
    
    /// <summary>Gets or sets the diagnostic priority (0–255).</summary>
    public byte Priority { get; set; }

    /// <summary>Parses an Art-Poll packet from raw bytes.</summary>
    /// <param name="data">Raw packet data.</param>
    /// <returns>Parsed packet, or <see langword="null"/> if invalid.</returns>
    internal static ArtPollPacket? ParsePoll(ReadOnlySpan<byte> data)
    {
        // 14 bytes covers the header, the version, and the TalkToMe and Priority bytes.
        if (data.Length < 14) return null;
        return new ArtPollPacket
        {
            ProtocolVersion = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(10)),
            TalkToMe = data[12],
            Priority = data[13]
        };
    }

    /// <summary>Serializes to byte array.</summary>
    /// <returns>Serialized packet.</returns>
    public override byte[] ToBytes()
    {
        var packet = new byte[14];
        var span = packet.AsSpan();
        WriteHeader(span);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(10), ProtocolVersion);
        span[12] = TalkToMe;
        span[13] = Priority;
        return packet;
    }
}

/// <summary>
/// Art-PollReply packet sent by a device in response to an Art-Poll.
/// Contains node identification and capability information.
/// </summary>
public class ArtPollReplyPacket : ArtNetPacket
{
    /// <summary>Gets the operation code (Art-PollReply).</summary>
    public override ushort OpCode => ArtNetConstants.OpCodeArtPollReply;
    
    /// <summary>Gets or sets the node IP address (4 bytes).</summary>
    public byte[] IpAddress { get; set; } = new byte[4];
    
    /// <summary>Gets or sets the UDP port number.</summary>
    public ushort Port { get; set; } = ArtNetConstants.Port;
    
    /// <summary>Gets or sets the firmware version.</summary>
    public ushort FirmwareVersion { get; set; } = 1;
    
    /// <summary>Gets or sets the net switch value.</summary>
    public byte NetSwitch { get; set; }
    
    /// <summary>Gets or sets the subnet switch value.</summary>
    public byte SubSwitch { get; set; }
    
    /// <summary>Gets or sets the OEM identification code.</summary>
    public ushort Oem { get; set; } = 0xFFFF;
    
    /// <summary>Gets or sets the number of input ports.</summary>
    public byte NumPortsIn { get; set; }
    
    /// <summary>Gets or sets the number of output ports.</summary>
    public byte NumPortsOut { get; set; }
    
    /// <summary>Gets or sets the style (node type).</summary>
    public byte Style { get; set; }
    
    /// <summary>Gets or sets the short node name (max 17 chars).</summary>
    public string ShortName { get; set; } = "TelreLia";
    
    /// <summary>Gets or sets the long node name (max 63 chars).</summary>
    public string LongName { get; set; } = "TelreLia - Show Control";
    
    /// <summary>Gets or sets the MAC address of the node.</summary>
    public byte[] MacAddress { get; set; } = new byte[6];

    /// <summary>Parses an Art-PollReply packet from raw bytes.</summary>
    /// <param name="data">Raw packet data.</param>
    /// <returns>Parsed packet, or <see langword="null"/> if invalid.</returns>
    internal static ArtPollReplyPacket? ParseReply(ReadOnlySpan<byte> data)
    {
        // Replies shorter than the full 239-byte layout are rejected entirely, even though the
        // fields read end at offset 207.
        if (data.Length < 239) return null;
        
        var packet = new ArtPollReplyPacket
        {
            IpAddress = data.Slice(10, 4).ToArray(),
            Port = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(14)),
            FirmwareVersion = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(16)),
            NetSwitch = data[18],
            SubSwitch = data[19],
            Oem = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(20)),
        };

        // The short name occupies an 18-byte field that is terminated at the first zero byte, if
        // there is one.
        var shortNameSpan = data.Slice(26, 18);
        var nullIndex = shortNameSpan.IndexOf((byte)0);
        packet.ShortName = nullIndex >= 0
            ? System.Text.Encoding.ASCII.GetString(shortNameSpan.Slice(0, nullIndex))
            : System.Text.Encoding.ASCII.GetString(shortNameSpan);

        var longNameSpan = data.Slice(44, 64);
        nullIndex = longNameSpan.IndexOf((byte)0);
        packet.LongName = nullIndex >= 0
            ? System.Text.Encoding.ASCII.GetString(longNameSpan.Slice(0, nullIndex))
            : System.Text.Encoding.ASCII.GetString(longNameSpan);

        // The MAC address is read from offset 201, independent of the name fields.
        packet.MacAddress = data.Slice(201, 6).ToArray();
        return packet;
    }

    /// <summary>Serializes to byte array.</summary>
    /// <returns>Serialized packet.</returns>
    public override byte[] ToBytes()
    {
        // The array starts zeroed, so names are null-terminated implicitly. Writing at most 17 of
        // 18 bytes, and 63 of 64, always leaves a trailing zero.
        var packet = new byte[239];
        var span = packet.AsSpan();
        WriteHeader(span);
        // Assumes IpAddress has 4 bytes and MacAddress 6. Longer arrays would overwrite the
        // following fields.
        IpAddress.CopyTo(span.Slice(10));
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(14), Port);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(16), FirmwareVersion);
        span[18] = NetSwitch;
        span[19] = SubSwitch;
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(20), Oem);

        var shortNameBytes = System.Text.Encoding.ASCII.GetBytes(ShortName);
        shortNameBytes.AsSpan(0, Math.Min(shortNameBytes.Length, 17))
            .CopyTo(span.Slice(26));

        var longNameBytes = System.Text.Encoding.ASCII.GetBytes(LongName);
        longNameBytes.AsSpan(0, Math.Min(longNameBytes.Length, 63))
            .CopyTo(span.Slice(44));

        // Total port count
        span[173] = (byte)(NumPortsIn + NumPortsOut);

        span[200] = Style;
        MacAddress.CopyTo(span.Slice(201));
        return packet;
    }
}
