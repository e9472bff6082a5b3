// Stand-in for Haukcode.StreamDeck's StreamDeckNetworkDock (the package is not served and the hardware
// can't be had here): a dock address whose device connects to the virtual deck on that dock.
using Microsoft.Extensions.Logging;

namespace Haukcode.StreamDeck.Network;

/// <summary>
/// A Stream Deck network dock at a host and port.
/// </summary>
public sealed class StreamDeckNetworkDock
{
    private readonly string _host;
    private readonly int _port;

    /// <summary>The dock called <paramref name="name"/> at <paramref name="host"/>:<paramref name="port"/>.</summary>
    public StreamDeckNetworkDock(string name, string host, int port)
    {
        Name = name;
        _host = host;
        _port = port;
    }

    /// <summary>Name of the dock.</summary>
    public string Name { get; }

    /// <summary>
    /// A not yet started device object for the deck on this dock, setting <paramref name="brightness"/>
    /// each time it connects. Until a deck answers at the address it reports Disconnected.
    /// </summary>
    public IStreamDeckDevice CreateDevice(ILogger? logger, byte brightness)
    {
        logger?.LogDebug("Stream Deck dock {Name} at {Host}:{Port}", Name, _host, _port);
        return new StreamDeckDevice(Locate, Locate(), brightness);
    }

    private VirtualStreamDeck? Locate()
        => VirtualStreamDeck.NetworkDecks.FirstOrDefault(d =>
            string.Equals(d.Host, _host, StringComparison.OrdinalIgnoreCase) && d.Port == _port);
}
