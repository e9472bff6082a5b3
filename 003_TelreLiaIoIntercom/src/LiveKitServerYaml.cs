/*
 * Produces the livekit.yaml text from the given ports and key pair as CRLF-separated lines: the
 * HTTP port, RTC settings with ICE-lite off and no external IP, the ICE TCP port and RTP port
 * range, one API key entry and info logging.
 */
namespace TelreLia.Io.Intercom;

/// <summary>
/// Builds the livekit.yaml that an embedded LiveKit server boots from.
/// </summary>
public static class LiveKitServerYaml
{
    public static string Render(int httpPort, int tcpPort, int rtcPortStart, int rtcPortEnd, string apiKey, string apiSecret)
    {
        return $"port: {httpPort}\r\n" +
               "bind_addresses:\r\n" +
               "  - \"\"\r\n" +
               "rtc:\r\n" +
               "  use_ice_lite: false\r\n" +
               $"  tcp_port: {tcpPort}\r\n" +
               $"  port_range_start: {rtcPortStart}\r\n" +
               $"  port_range_end: {rtcPortEnd}\r\n" +
               "  use_external_ip: false\r\n" +
               "keys:\r\n" +
               $"  {apiKey}: {apiSecret}\r\n" +
               "logging:\r\n" +
               "  level: info";
    }
}
