namespace TelreLia.Io.Audio.Abstractions;

/// <summary>One source attached to a mixer bus, with its own gain and mute.</summary>
public interface IMixerInput : IDisposable
{
    /// <summary>Id of this attachment (not of the source).</summary>
    string Id { get; }

    /// <summary>The attached source.</summary>
    IAudioSource Source { get; }

    /// <summary>Linear gain applied to the source in this bus.</summary>
    float Gain { get; set; }

    /// <summary>When true the source contributes silence.</summary>
    bool Muted { get; set; }

    /// <summary>Removes this input from its mixer.</summary>
    void Detach();
}
