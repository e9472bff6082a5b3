using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>SSDP (UPnP discovery) M-SEARCH: collects the description URLs of the devices that answer.</summary>
public static class SsdpDiscovery
{
    /// <summary>SSDP multicast group and port.</summary>
    public static readonly IPEndPoint MulticastGroup = new(IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>
    /// Sends an M-SEARCH for <paramref name="searchTarget"/> and gathers the distinct LOCATION
    /// URLs answered within <paramref name="timeout"/>.
    /// </summary>
    public static async Task<IReadOnlyList<Uri>> SearchAsync(TimeSpan timeout, string searchTarget, CancellationToken ct)
    {
        var mx = Math.Clamp((int)Math.Ceiling(timeout.TotalSeconds), 1, 5);
        var request = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            $"HOST: {MulticastGroup}\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            $"MX: {mx}\r\n" +
            $"ST: {searchTarget}\r\n\r\n");

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
        await udp.SendAsync(request, request.Length, MulticastGroup);

        var found = new List<Uri>();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(timeout);
        while (true)
        {
            UdpReceiveResult result;
            try { result = await udp.ReceiveAsync(window.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }

            if (TryGetLocation(Encoding.ASCII.GetString(result.Buffer), out var location) && !found.Contains(location))
                found.Add(location);
        }

        return found;
    }

    /// <summary>Reads the LOCATION header of an SSDP response.</summary>
    internal static bool TryGetLocation(string response, out Uri location)
    {
        foreach (var line in response.Split("\r\n"))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0 || !line[..colon].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase)) continue;
            if (Uri.TryCreate(line[(colon + 1)..].Trim(), UriKind.Absolute, out location!)) return true;
        }

        location = null!;
        return false;
    }
}
