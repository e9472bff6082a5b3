namespace TelreLia.Io.Audio.Sonos;

/// <summary>
/// The fields we extract from a Sonos device's UPnP description XML
/// (<c>/xml/device_description.xml</c>).
/// </summary>
public sealed record SonosDescriptor(
    string Udn,
    string FriendlyName,
    string ModelName,
    string RoomName);
