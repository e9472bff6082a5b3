/*
 * Wraps an audio source as an NAudio sample provider that the owning mixer feeds into its mixing
 * provider, carrying this input's gain and mute. Each Read fills the whole requested span, zeroing
 * it when muted or the source is inactive and padding short reads with silence, then scales by
 * gain. Removal goes back through the owning mixer by this input's Id.
 */
using TelreLia.Io.Audio.Abstractions;
using NAudio.Wave;

namespace TelreLia.Io.Audio.Mixing;

/// <summary>
/// Bridges <see cref="IAudioSource"/> to NAudio's <see cref="ISampleProvider"/>
/// and tracks per-source per-mixer gain and mute. Implements <see
/// cref="IMixerInput"/> so the web UI / DMX can drive the gain.
/// </summary>
internal sealed class MixerInputAdapter : ISampleProvider, IMixerInput
{
    private readonly AudioMixer _owner;

    public string Id { get; } = Guid.NewGuid().ToString();
    public IAudioSource Source { get; }
    public float Gain { get; set; }
    public bool Muted { get; set; }

    public WaveFormat WaveFormat { get; }

    internal MixerInputAdapter(IAudioSource source, AudioMixer owner, float initialGain)
    {
        Source = source;
        _owner = owner;
        Gain = initialGain;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.Format.SampleRate, source.Format.Channels);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        if (Muted || !Source.IsActive)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }

        var read = Source.Read(buffer, offset, count);
        if (read < count) Array.Clear(buffer, offset + read, count - read);

        // Gain is read once so a change made mid-buffer applies from the next Read; at 0.5 each
        // sample halves, while at 1 the loop is skipped.
        var gain = Gain;
        if (gain != 1f)
        {
            for (var i = offset; i < offset + count; i++)
                buffer[i] *= gain;
        }

        return count;
    }

    /// <summary>
    /// Dispose and Detach both remove through the mixer; a second call finds no match and does
    /// nothing.
    /// </summary>
    public void Detach() => _owner.RemoveInput(Id);
    public void Dispose() => Detach();
}
