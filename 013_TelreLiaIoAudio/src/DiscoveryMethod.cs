namespace TelreLia.Io.Audio;

/// <summary>How a network speaker was found.</summary>
public enum DiscoveryMethod
{
    DirectIp,
    Ssdp,
    Mdns,
}
