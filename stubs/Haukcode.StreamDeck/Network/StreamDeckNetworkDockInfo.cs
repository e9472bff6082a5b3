// Stand-in for Haukcode.StreamDeck's network dock discovery result (the package is not served and the
// hardware can't be had here).
namespace Haukcode.StreamDeck.Network;

/// <summary>
/// A network dock that answered discovery: its announced name and where it listens.
/// </summary>
public sealed record StreamDeckNetworkDockInfo(string Name, string Host, int PrimaryPort);
