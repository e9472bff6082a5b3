using System.Globalization;
using System.Net;
using System.Text;

namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>Everything the SDP builder needs for a ST 2110-30 RTP/AVP media section.</summary>
public sealed class Smpte2110SdpInfo
{
    public required string SessionName { get; init; }
    public string? SessionDescription { get; init; }
    /// <summary>
    /// Both defaults are Unix seconds taken when the object is created, so two infos built in the
    /// same second share an id unless one is set explicitly.
    /// </summary>
    public ulong SessionId { get; init; } = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public ulong SessionVersion { get; init; } = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>IPv4 address of the originating (local) interface — the <c>o=</c> line.</summary>
    public required string OriginatorAddress { get; init; }
    public required string MulticastAddress { get; init; }
    public required int Port { get; init; }
    public required byte PayloadType { get; init; }
    public required int SampleRate { get; init; }
    public required int Channels { get; init; }
    public int BitsPerSample { get; init; } = 24;
    public double PacketTimeMs { get; init; } = 1.0;
    public int PtpDomain { get; init; }
    /// <summary>EUI-64 hex with '-' separators; empty for the generic wildcard grandmaster id.</summary>
    public string? PtpClockId { get; init; }
    public string MediaId { get; init; } = "PRIMARY";
    public bool ReceiveOnly { get; init; }
}

/// <summary>What SDP parsing recovered, for binding the matching receive stream.</summary>
public readonly record struct Smpte2110ParsedSdp(
    string MulticastAddress, int Port, int Channels, int SampleRate,
    byte PayloadType, double PacketTimeMs, string OriginatorAddress);

/// <summary>
/// Builds and parses the small SDP dialect ST 2110-30 needs (known profile, single
/// RTP/AVP media section per session).
/// </summary>
public static class Smpte2110SdpBuilder
{
    /// <summary>
    /// Build an SDP session. The encoding is linear PCM (<c>L24</c> by default), and the
    /// <c>channel-order</c> fmtp lists every channel as unlabelled <c>M</c>, one per
    /// channel of the session.
    /// </summary>
    public static string Build(Smpte2110SdpInfo info)
    {
        // ChannelOrder clamps to 1..64, while the rtpmap line below prints info.Channels as given.
        var order = ChannelOrder(info.Channels);
        var ptime = FormatPtime(info.PacketTimeMs);
        // Blank or whitespace falls back to the fixed wildcard id; any other value is trimmed and
        // used without format checks.
        var ptpId = string.IsNullOrWhiteSpace(info.PtpClockId)
            ? "00-00-00-FF-FE-00-00-00"
            : info.PtpClockId!.Trim();

        var sb = new StringBuilder();
        sb.Append("v=0\r\n");
        // Invariant culture keeps the numbers free of culture-specific digits or separators.
        sb.Append(string.Create(CultureInfo.InvariantCulture,
            $"o=- {info.SessionId} {info.SessionVersion} IN IP4 {info.OriginatorAddress}\r\n"));
        // Escape removes line breaks, so user text cannot start a new SDP line.
        sb.Append($"s={Escape(info.SessionName)}\r\n");
        if (!string.IsNullOrWhiteSpace(info.SessionDescription))
            sb.Append($"i={Escape(info.SessionDescription)}\r\n");
        // The same c= line also appears in the media section; TryParse keeps the last valid c=
        // line, so both must stay equal.
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"c=IN IP4 {info.MulticastAddress}/32\r\n"));
        sb.Append("t=0 0\r\n");
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"a=clock-domain:PTPv2 {info.PtpDomain}\r\n"));

        sb.Append(string.Create(CultureInfo.InvariantCulture, $"m=audio {info.Port} RTP/AVP {info.PayloadType}\r\n"));
        sb.Append(string.Create(CultureInfo.InvariantCulture, $"c=IN IP4 {info.MulticastAddress}/32\r\n"));
        // Names the originator as the only allowed source of the group.
        sb.Append(string.Create(CultureInfo.InvariantCulture,
            $"a=source-filter:incl IN IP4 {info.MulticastAddress} {info.OriginatorAddress}\r\n"));
        sb.Append(string.Create(CultureInfo.InvariantCulture,
            $"a=rtpmap:{info.PayloadType} L{info.BitsPerSample}/{info.SampleRate}/{info.Channels}\r\n"));
        sb.Append(string.Create(CultureInfo.InvariantCulture,
            $"a=fmtp:{info.PayloadType} channel-order={order}\r\n"));
        // Examples: 1.0 gives "1", 0.125 gives "0.125", 0.33333 gives "0.333".
        sb.Append($"a=ptime:{ptime}\r\n");
        sb.Append("a=mediaclk:direct=0\r\n");
        sb.Append(string.Create(CultureInfo.InvariantCulture,
            $"a=ts-refclk:ptp=IEEE1588-2008:{ptpId}:{info.PtpDomain}\r\n"));
        sb.Append($"a=mid:{Escape(info.MediaId)}\r\n");
        sb.Append(info.ReceiveOnly ? "a=recvonly\r\n" : "a=sendonly\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Parse a ST 2110-30 SDP. Returns <c>false</c> when no usable media section
    /// exists (no group address, port out of range, no channel count).
    /// </summary>
    public static bool TryParse(string sdp, out Smpte2110ParsedSdp parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(sdp))
            return false;

        string? group = null;
        string? source = null;
        var port = 0;
        var channels = 0;
        // Defaults used when no line supplies the value. Channels stays 0 so that a missing
        // channel count fails the parse.
        var rate = 48000;
        byte pt = 97;
        var ptime = 1.0;

        // Accepts CRLF or LF; Trim below also strips a stray CR.
        foreach (var raw in sdp.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Skips lines that are too short or have no '=' as the second character.
            if (line.Length < 2 || line[1] != '=')
                continue;
            var value = line[2..];
            switch (line[0])
            {
                case 'o': // o=<user> <id> <ver> <nettype> <addrtype> <address>
                    var o = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The address is the last field. Six fields are needed, and this overwrites
                    // any source taken from source-filter.
                    if (o.Length >= 6) source = o[^1];
                    break;
                // Each valid c= line overwrites the group, so the last one wins, even over
                // source-filter.
                case 'c' when TryParseConnection(value, out var g):
                    group = g;
                    break;
                case 'm': // m=audio <port> RTP/AVP <pt>
                    var m = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // With several formats the last one wins: "audio 5004 RTP/AVP 96 97" gives
                    // port 5004 and PT 97.
                    if (m.Length >= 2 && int.TryParse(m[1], out var p)) port = p;
                    if (m.Length >= 4 && byte.TryParse(m[^1], out var t)) pt = t;
                    break;
                case 'a' when value.StartsWith("rtpmap:", StringComparison.OrdinalIgnoreCase):
                    // rtpmap:<pt> L24/<rate>[/<channels>]
                    var ss = value[7..];
                    var sp = ss.IndexOf(' ');
                    // Needs a space after the PT. For "97 L24/48000/8", the fields give rate 48000
                    // and 8 channels. A later rtpmap overwrites an earlier one.
                    if (sp > 0)
                    {
                        var fields = ss[(sp + 1)..].Split('/');
                        if (fields.Length >= 2 && int.TryParse(fields[1], out var r)) rate = r;
                        if (fields.Length >= 3 && int.TryParse(fields[2], out var ch)) channels = ch;
                    }
                    break;
                case 'a' when value.StartsWith("ptime:", StringComparison.OrdinalIgnoreCase):
                    if (double.TryParse(value[6..], NumberStyles.Float, CultureInfo.InvariantCulture, out var pt2))
                        ptime = pt2;
                    break;
                case 'a' when value.StartsWith("source-filter:", StringComparison.OrdinalIgnoreCase):
                    var sf = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // a=source-filter:incl IN IP4 <group> <source> → group is the 4th field, source the 5th.
                    if (sf.Length >= 5 && IPAddress.TryParse(sf[3], out _) && group is null)
                        group = sf[3];
                    if (sf.Length >= 5 && IPAddress.TryParse(sf[4], out _) && source is null)
                        source = sf[4];
                    break;
            }
        }

        // Port must be 1..65535 and channels at least 1; rate, PT and ptime keep their defaults.
        if (string.IsNullOrWhiteSpace(group) || port is < 1 or > 65535 || channels < 1)
            return false;

        // The source is null when neither o= nor source-filter supplied one.
        parsed = new Smpte2110ParsedSdp(group, port, channels, rate, pt, ptime, source!);
        return true;
    }

    /// <summary>ST 2110-30 channel-order vocabulary: unlabelled channels are M; a count maps onto M layout.</summary>
    public static string ChannelOrder(int channels)
    {
        // Values at or below 0 give "SMPTE2110.(M)"; 3 gives "SMPTE2110.(M,M,M)"; anything above
        // 64 gives 64 Ms.
        var count = Math.Clamp(channels, 1, 64);
        var sb = new StringBuilder("SMPTE2110.(");
        for (var i = 0; i < count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('M');
        }
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>Whole milliseconds print as integers; fractions with up to three decimals.</summary>
    private static string FormatPtime(double ms)
        => Math.Abs(ms - Math.Round(ms)) < 1e-6
            ? ((int)Math.Round(ms)).ToString(CultureInfo.InvariantCulture)
            : ms.ToString("0.###", CultureInfo.InvariantCulture);

    private static bool TryParseConnection(string value, out string group)
    {
        group = "";
        var f = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // c=IN IP4 239.69.0.1/32
        if (f.Length < 3) return false;
        var addr = f[2];
        var slash = addr.IndexOf('/');
        if (slash > 0) addr = addr[..slash];
        if (!IPAddress.TryParse(addr, out _)) return false;
        group = addr;
        return true;
    }

    /// <summary>
    /// CR is dropped and LF becomes a space, then the result is trimmed.
    /// </summary>
    private static string Escape(string s) => s.Replace("\r", "").Replace("\n", " ").Trim();
}
