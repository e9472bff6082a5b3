namespace TelreLia.Io.Audio.Abstractions;

/// <summary>A named mix bus: sums its inputs and plays the result on an output device.</summary>
public interface IAudioMixer : IDisposable
{
    /// <summary>Id of the output endpoint the bus belongs to.</summary>
    string OutputEndpointId { get; }

    /// <summary>Format of the mixed output.</summary>
    AudioFormat Format { get; }

    /// <summary>Master volume of the bus, 0..1.</summary>
    float MasterVolume { get; set; }

    /// <summary>Delay applied to the whole mix before output.</summary>
    TimeSpan OutputDelay { get; set; }

    /// <summary>True while the bus's device stream is open.</summary>
    bool IsRunning { get; }

    /// <summary>Snapshot of the attached inputs.</summary>
    IReadOnlyList<IMixerInput> Inputs { get; }

    /// <summary>Attaches <paramref name="source"/> to the bus at <paramref name="initialGain"/>.</summary>
    IMixerInput AddInput(IAudioSource source, float initialGain = 1f);

    /// <summary>Detaches the input with id <paramref name="inputId"/>; unknown ids are ignored.</summary>
    void RemoveInput(string inputId);

    /// <summary>Opens the output device and starts streaming the mix.</summary>
    void StartPlayback();

    /// <summary>Stops streaming and releases the output device.</summary>
    void StopPlayback();

    /// <summary>Reads the mix directly (for network outputs that pace themselves).</summary>
    int ReadFromPipeline(float[] buffer, int offset, int count);
}
