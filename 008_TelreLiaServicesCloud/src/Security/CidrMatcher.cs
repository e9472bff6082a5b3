using System.Net;

namespace TelreLia.Services.Cloud.Security;

/// <summary>
/// Source-address allow lists of CIDR ranges ("10.0.0.0/8", "2001:db8::/32") or single addresses.
/// </summary>
public static class CidrMatcher
{
    /// <summary>
    /// True when the list is empty, or when <paramref name="ip"/> parses and falls in one of its
    /// entries; an IPv4 address written as IPv6 ("::ffff:10.1.2.3") matches IPv4 ranges. Entries that
    /// do not parse match nothing.
    /// </summary>
    public static bool IsAllowed(string? ip, IEnumerable<string>? cidrs)
    {
        var entries = cidrs?.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList() ?? new List<string>();
        if (entries.Count == 0)
            return true;
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var address))
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        foreach (var entry in entries)
        {
            if (IPNetwork.TryParse(entry, out var network))
            {
                if (network.Contains(address))
                    return true;
            }
            else if (IPAddress.TryParse(entry, out var single))
            {
                if (single.IsIPv4MappedToIPv6)
                    single = single.MapToIPv4();
                if (single.Equals(address))
                    return true;
            }
        }

        return false;
    }
}
