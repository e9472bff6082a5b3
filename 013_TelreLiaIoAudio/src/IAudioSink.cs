namespace TelreLia.Io.Audio;

/// <summary>A network output that pulls its own mix from the engine (AES67, Sonos, ...).</summary>
public interface IAudioSink
{
    /// <summary>Sink id players route to (e.g. "aes67:...").</summary>
    string Id { get; }

    /// <summary>Name shown to operators.</summary>
    string DisplayName { get; }

    /// <summary>Kind of sink, e.g. "aes67".</summary>
    string Kind { get; }

    /// <summary>Output sample rate.</summary>
    int SampleRate { get; }

    /// <summary>Output channel count.</summary>
    int Channels { get; }

    /// <summary>True while the sink is sending.</summary>
    bool IsRunning { get; }
}
