using System.Collections.Generic;

namespace TelreLia.Io.Dmx;

/// <summary>An Entertainment Area as listed by the bridge.</summary>
public record HueEntertainmentArea(string Id, string Name, string Status, IReadOnlyList<byte> ChannelIds);
