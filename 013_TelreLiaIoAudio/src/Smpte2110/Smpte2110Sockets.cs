using System.Net;
using System.Net.Sockets;

namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>
/// Socket policy applied to every ST 2110 endpoint: multicast TTL, DSCP (mapped onto
/// the IP TOS/DSCP byte), optional explicit bind/egress interface, multicast loopback
/// and socket buffers.
/// </summary>
internal static class Smpte2110Sockets
{
    public const int DefaultTtl = 16;
    /// <summary>
    /// 46 becomes TOS byte 184 once shifted in Apply.
    /// </summary>
    public const int DefaultDscp = 46; // EF — expedited forwarding for media
    public const int DefaultSocketBufferBytes = 256 * 1024;

    /// <summary>
    /// Resolve the configured bind address. Empty, <c>0.0.0.0</c>, <c>any</c>, <c>All</c> or
    /// <c>*</c> mean <see cref="IPAddress.Any"/> (all interfaces); otherwise a concrete
    /// local IPv4 that pins multicast egress to that NIC.
    /// </summary>
    public static IPAddress ResolveBind(string? bindAddress)
    {
        // The wildcard match is exact and case-sensitive, so "ANY" fails the parse below and
        // throws.
        if (string.IsNullOrWhiteSpace(bindAddress)
            || bindAddress is "0.0.0.0" or "*" or "any" or "All")
            return IPAddress.Any;
        // IPv6 addresses are rejected.
        if (IPAddress.TryParse(bindAddress.Trim(), out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            return ip;
        throw new ArgumentException($"'{bindAddress}' is not a valid IPv4 media-interface address.");
    }

    /// <summary>SDP <c>source-filter</c> allow-list address; null when unset/wildcard.</summary>
    public static IPAddress? ResolveSourceFilter(string? sourceFilter)
    {
        if (string.IsNullOrWhiteSpace(sourceFilter))
            return null;
        return IPAddress.TryParse(sourceFilter.Trim(), out var ip)
            && ip.AddressFamily == AddressFamily.InterNetwork
            && !Equals(ip, IPAddress.Any)
            && !Equals(ip, IPAddress.Broadcast)
            ? ip
            : null;
    }

    /// <summary>Apply TTL/DSCP/loopback/buffers and the multicast egress interface.</summary>
    public static void Apply(UdpClient udp, IPAddress bind, int ttl, int dscp, bool multicastLoopback)
    {
        udp.MulticastLoopback = multicastLoopback;
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, Math.Clamp(ttl, 1, 255));
        // Buffer-size failures are ignored, and the OS may clamp the size.
        try { udp.Client.ReceiveBufferSize = DefaultSocketBufferBytes; } catch { /* OS may clamp */ }
        try { udp.Client.SendBufferSize = DefaultSocketBufferBytes; } catch { }

        if (!Equals(bind, IPAddress.Any))
        {
            // For IPv4 this option takes the four address bytes of the egress NIC.
            try { udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, bind.GetAddressBytes()); }
            catch { /* egress then follows the default route */ }
        }

        try
        {
            // DSCP fills the upper six bits of the TOS byte and leaves the ECN bits zero: 46 << 2
            // = 184.
            var tos = (Math.Clamp(dscp, 0, 63)) << 2;
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, tos);
        }
        catch
        {
            // DSCP not honoured on every platform/WAN — media still flows.
        }
    }

    /// <summary>
    /// Bind the receive socket to the wildcard address on <paramref name="port"/> with
    /// address reuse, then join the group on all interfaces when <paramref name="bind"/>
    /// is any, otherwise on that interface.
    /// </summary>
    public static void BindAndJoin(UdpClient udp, IPAddress group, int port, IPAddress bind)
    {
        // ReuseAddress is set before Bind so several receivers can share the port.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // The socket binds to the wildcard, not the NIC; bind only selects the interface the group
        // is joined on.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        if (Equals(bind, IPAddress.Any))
        {
            udp.JoinMulticastGroup(group);
            return;
        }
        udp.JoinMulticastGroup(group, bind);
    }
}
