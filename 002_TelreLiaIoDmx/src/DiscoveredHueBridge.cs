namespace TelreLia.Io.Dmx;

/// <summary>
/// A Philips Hue bridge located on the local network.
/// </summary>
/// <param name="Ip">Network address of the bridge.</param>
/// <param name="BridgeId">Identifier of the bridge.</param>
/// <param name="Name">Friendly name of the bridge.</param>
public record DiscoveredHueBridge(string Ip, string BridgeId, string Name);
