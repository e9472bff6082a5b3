namespace TelreLia.Io.Surfaces;

/// <summary>
/// Provider ids for Stream Deck surface sources.
/// </summary>
public static class StreamDeckSurfaceProviders
{
    /// <summary>
    /// These ids identify the source, so changing them changes which source a stored id refers to.
    /// </summary>
    public const string Usb = "streamdeck-usb";
    public const string Network = "streamdeck-network";
}
