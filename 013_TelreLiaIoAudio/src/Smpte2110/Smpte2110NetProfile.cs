using System.Net;

namespace TelreLia.Io.Audio.Smpte2110;

/// <summary>Normalised runtime network settings for one ST 2110 session.</summary>
internal readonly record struct Smpte2110NetProfile(
    string BindAddress,
    int Ttl,
    int Dscp,
    bool Loopback,
    bool SapEnabled,
    string SourceFilter,
    int SsrcRelockMs,
    double JitterBufferMs)
{
    public static Smpte2110NetProfile From(Smpte2110EndpointOptions options)
        => new(
            string.IsNullOrWhiteSpace(options.BindAddress) ? "0.0.0.0" : options.BindAddress.Trim(),
            Math.Clamp(options.Ttl, 1, 255),
            Math.Clamp(options.Dscp, 0, 63),
            options.MulticastLoopback,
            options.SapEnabled,
            options.SourceFilter?.Trim() ?? "",
            Math.Clamp(options.SsrcRelockMs, 0, 10000),
            Math.Clamp(options.JitterBufferMs, 0.0, 80.0));

    /// <summary>Bind IP for sockets: <see cref="IPAddress.Any"/> or a local NIC.</summary>
    public IPAddress BindIp => Smpte2110Sockets.ResolveBind(BindAddress);

    /// <summary>Optional RX source allow-list (null if unset).</summary>
    public IPAddress? SourceIp => Smpte2110Sockets.ResolveSourceFilter(SourceFilter);
}
