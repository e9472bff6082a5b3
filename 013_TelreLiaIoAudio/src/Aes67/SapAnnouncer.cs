using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelreLia.Io.Audio.Aes67;

/// <summary>
/// Session Announcement Protocol (RFC 2974) for one SDP: announces it to the SAP group at a fixed
/// interval while running and sends a deletion packet when disposed, so receivers drop the stream
/// at once instead of waiting for the announcement to time out.
/// </summary>
public sealed class SapAnnouncer : IAsyncDisposable
{
    /// <summary>SAP group for administratively scoped sessions (239.255/16), as AES67 devices use.</summary>
    public static readonly IPEndPoint DefaultGroup = new(IPAddress.Parse("239.255.255.255"), 9875);

    private const string PayloadType = "application/sdp";

    private readonly byte[] _announce;
    private readonly byte[] _delete;
    private readonly IPEndPoint _group;
    private readonly TimeSpan _interval;
    private readonly UdpClient _udp;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _disposed;

    /// <param name="sdp">The session description to announce.</param>
    /// <param name="origin">IPv4 address of the announcing host (the packet's originating source).</param>
    /// <param name="group">SAP group and port; <see cref="DefaultGroup"/> when null.</param>
    /// <param name="interval">Time between announcements; 30 s when null.</param>
    /// <param name="ttl">Multicast TTL of the announcements.</param>
    public SapAnnouncer(string sdp, IPAddress origin, IPEndPoint? group = null, TimeSpan? interval = null, int ttl = 16)
    {
        _group = group ?? DefaultGroup;
        _interval = interval ?? TimeSpan.FromSeconds(30);
        // The message id hash identifies this session; a changed SDP gets a different hash.
        var hash = (ushort)(StringComparer.Ordinal.GetHashCode(sdp) & 0xFFFF);
        _announce = BuildPacket(deletion: false, hash, origin, sdp);
        _delete = BuildPacket(deletion: true, hash, origin, sdp);

        _udp = new UdpClient(AddressFamily.InterNetwork);
        _udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, Math.Clamp(ttl, 1, 255));
        _udp.MulticastLoopback = true;
    }

    /// <summary>
    /// Builds a SAP v1 packet: flags (V=1, IPv4, announce or delete), no authentication, the
    /// message id hash, the originating source, the payload type and the SDP.
    /// </summary>
    internal static byte[] BuildPacket(bool deletion, ushort hash, IPAddress origin, string sdp)
    {
        var originBytes = origin.MapToIPv4().GetAddressBytes();
        var payloadType = Encoding.ASCII.GetBytes(PayloadType);
        var body = Encoding.UTF8.GetBytes(sdp);
        var packet = new byte[4 + originBytes.Length + payloadType.Length + 1 + body.Length];
        packet[0] = (byte)(0x20 | (deletion ? 0x04 : 0x00));
        packet[1] = 0; // authentication length
        packet[2] = (byte)(hash >> 8);
        packet[3] = (byte)hash;
        originBytes.CopyTo(packet, 4);
        var offset = 4 + originBytes.Length;
        payloadType.CopyTo(packet, offset);
        offset += payloadType.Length;
        packet[offset++] = 0;
        body.CopyTo(packet, offset);
        return packet;
    }

    /// <summary>Sends the first announcement now and repeats it every interval until disposed.</summary>
    public void Start()
    {
        if (_loop is not null || _disposed) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await _udp.SendAsync(_announce, _announce.Length, _group); }
            catch (SocketException) { /* no route yet; try again next interval */ }

            try { await Task.Delay(_interval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_cts is not null)
        {
            await _cts.CancelAsync();
            if (_loop is not null) await _loop;
            _cts.Dispose();
            try { await _udp.SendAsync(_delete, _delete.Length, _group); }
            catch (SocketException) { }
        }

        _udp.Dispose();
    }
}
