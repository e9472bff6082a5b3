// Stand-in for Haukcode.StreamDeck's network dock discovery (the package is not served and the hardware
// can't be had here): lists the docks on the virtual network.
namespace Haukcode.StreamDeck.Network;

/// <summary>
/// Finds Stream Deck network docks.
/// </summary>
public static class StreamDeckNetworkDiscovery
{
    /// <summary>
    /// The docks that answer within <paramref name="scanTime"/>; virtual docks answer at once, so the
    /// scan returns without waiting out the window.
    /// </summary>
    public static Task<IReadOnlyList<StreamDeckNetworkDockInfo>> ResolveAsync(TimeSpan scanTime, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<StreamDeckNetworkDockInfo> docks = VirtualStreamDeck.NetworkDecks
            .Select(d => new StreamDeckNetworkDockInfo(d.Name!, d.Host!, d.Port))
            .ToList();
        return Task.FromResult(docks);
    }
}
