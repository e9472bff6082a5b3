using System.Net;

namespace TelreLia.Io.Network.Mdns;

/// <summary>A service instance discovered on the local multicast domain.</summary>
public sealed record MdnsServiceInstance(
    string ServiceType,
    string InstanceName,
    string Hostname,
    IPAddress[] Addresses,
    int Port,
    IReadOnlyDictionary<string, string> TxtRecords);
