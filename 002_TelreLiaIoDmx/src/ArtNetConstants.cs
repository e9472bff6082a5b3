/*
 * Holds Art-Net wire values and port-address helpers; 1-based universe numbers used by the
 * endpoints map to 0-based port addresses in packets.
 */
namespace TelreLia.Io.Dmx;

/// <summary>
/// Art-Net protocol constants.
/// </summary>
public static class ArtNetConstants
{
    public const int Port = 6454;
    public const ushort ProtocolVersion = 14;
    public const ushort OpCodeArtDmx = 0x5000;
    public const ushort OpCodeArtPoll = 0x2000;
    public const ushort OpCodeArtPollReply = 0x2100;
    public const string BroadcastAddress = "255.255.255.255";
    public const int MaxUniverse = 32768;

    public static readonly byte[] ArtNetId = "Art-Net\0"u8.ToArray();

    /// <summary>
    /// Packs net into bits 8 and up, subnet into bits 4–7 and universe into bits 0–3, e.g. net 1,
    /// subnet 2, universe 3 gives 0x0123.
    /// </summary>
    public static ushort GetPortAddress(byte net, byte subnet, byte universe)
        => (ushort)((net << 8) | (subnet << 4) | universe);

    public static (byte Net, byte Subnet, byte Universe) DecodePortAddress(ushort portAddress)
        => (
            (byte)((portAddress >> 8) & 0x7F),
            (byte)((portAddress >> 4) & 0x0F),
            (byte)(portAddress & 0x0F));

    /// <summary>
    /// Universe 1 becomes port address 0; PortAddressToUniverse adds the one back.
    /// </summary>
    public static ushort UniverseToPortAddress(int universe)
        => (ushort)(universe - 1);

    public static int PortAddressToUniverse(ushort portAddress)
        => portAddress + 1;
}
