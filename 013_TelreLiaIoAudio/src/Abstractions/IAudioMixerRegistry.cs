namespace TelreLia.Io.Audio.Abstractions;

/// <summary>Process-wide set of mix buses, keyed by output endpoint id.</summary>
public interface IAudioMixerRegistry
{
    /// <summary>Returns the bus for <paramref name="endpointId"/>, creating it with the given format and device on first use.</summary>
    IAudioMixer GetOrCreate(string endpointId, AudioFormat format, string? preferredDeviceName = null, string? preferredDeviceId = null);

    /// <summary>The bus for <paramref name="endpointId"/>, or null.</summary>
    IAudioMixer? Get(string endpointId);

    /// <summary>All buses.</summary>
    IReadOnlyList<IAudioMixer> All { get; }
}
