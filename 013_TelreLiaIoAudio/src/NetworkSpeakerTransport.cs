namespace TelreLia.Io.Audio;

/// <summary>Transport state reported by a network speaker.</summary>
public enum NetworkSpeakerTransport
{
    Unknown,
    Stopped,
    Playing,
    Paused,
    Transitioning,
}
