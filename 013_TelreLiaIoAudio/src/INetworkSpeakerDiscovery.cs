namespace TelreLia.Io.Audio;

/// <summary>Background discovery of network speakers that endpoints can switch on.</summary>
public interface INetworkSpeakerDiscovery
{
    /// <summary>Starts browsing for speakers if it is not running yet.</summary>
    void EnsureBrowsing();
}
