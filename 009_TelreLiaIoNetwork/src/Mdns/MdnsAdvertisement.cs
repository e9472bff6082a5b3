namespace TelreLia.Io.Network.Mdns;

/// <summary>
/// Description of an mDNS advertisement to publish on the local multicast domain.
/// </summary>
public sealed record MdnsAdvertisement(
    string InstanceName,
    string ServiceType,
    ushort Port,
    IReadOnlyDictionary<string, string> Properties);
