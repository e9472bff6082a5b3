using System.Xml.Linq;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>Reads the fields of <see cref="SonosDescriptor"/> from a UPnP device description.</summary>
public static class SonosDescriptorParser
{
    /// <summary>
    /// Parses <c>device_description.xml</c>. Returns null when the XML is not a Sonos device
    /// (no Sonos manufacturer and no ZonePlayer device type) or has no UDN.
    /// </summary>
    public static SonosDescriptor? Parse(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch (System.Xml.XmlException) { return null; }

        // The root device is the first <device>; embedded devices come after it.
        var device = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "device");
        if (device is null) return null;

        string? Field(string name) => device.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

        var manufacturer = Field("manufacturer") ?? "";
        var deviceType = Field("deviceType") ?? "";
        if (!manufacturer.Contains("Sonos", StringComparison.OrdinalIgnoreCase)
            && !deviceType.Contains("ZonePlayer", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var udn = Field("UDN");
        if (string.IsNullOrEmpty(udn)) return null;

        var friendlyName = Field("friendlyName") ?? udn;
        return new SonosDescriptor(
            udn,
            friendlyName,
            Field("modelName") ?? "",
            Field("roomName") is { Length: > 0 } room ? room : friendlyName);
    }
}
