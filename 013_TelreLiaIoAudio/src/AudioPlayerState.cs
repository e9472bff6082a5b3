namespace TelreLia.Io.Audio;

/// <summary>Transport state of an <see cref="AudioPlayer"/>.</summary>
public enum AudioPlayerState
{
    Stopped,
    Playing,
    Paused,
}
