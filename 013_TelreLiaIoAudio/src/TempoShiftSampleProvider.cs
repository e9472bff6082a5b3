using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TelreLia.Io.Audio;

/// <summary>
/// Tempo and pitch processing for a player. Tempo is changed by resampling (WDL); with
/// <see cref="PreservePitch"/> the pitch change that resampling causes is undone by a phase-vocoder
/// pitch shift (SMB), and <see cref="PitchSemitones"/> shifts the pitch on top of that.
/// The output keeps the source's rate and channel count.
/// </summary>
public sealed class TempoShiftSampleProvider : ISampleProvider, IDisposable
{
    private readonly ISampleProvider _source;
    private float _tempo;
    private float _pitchSemitones;
    private bool _preservePitch;
    private ISampleProvider _chain;
    private SmbPitchShiftingSampleProvider? _pitchShifter;
    private bool _disposed;

    public TempoShiftSampleProvider(ISampleProvider source, float tempo, float semitones, bool preservePitch)
    {
        _source = source;
        _tempo = tempo;
        _pitchSemitones = semitones;
        _preservePitch = preservePitch;
        _chain = BuildChain();
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Playback speed factor (1 = normal); changing it rebuilds the resampler.</summary>
    public float Tempo
    {
        get => _tempo;
        set
        {
            if (value == _tempo) return;
            _tempo = value;
            _chain = BuildChain();
        }
    }

    /// <summary>Pitch shift in semitones on top of the tempo change.</summary>
    public float PitchSemitones
    {
        get => _pitchSemitones;
        set
        {
            if (value == _pitchSemitones) return;
            _pitchSemitones = value;
            UpdatePitch();
        }
    }

    /// <summary>When true, a tempo change keeps the original pitch.</summary>
    public bool PreservePitch
    {
        get => _preservePitch;
        set
        {
            if (value == _preservePitch) return;
            _preservePitch = value;
            UpdatePitch();
        }
    }

    /// <summary>True while tempo or pitch differ from the source, i.e. while reads go through the processing chain.</summary>
    public bool IsProcessing => !_disposed && (_tempo != 1f || _pitchSemitones != 0f);

    /// <summary>Combined pitch factor applied after resampling.</summary>
    private float PitchFactor
        => (float)((_preservePitch && _tempo > 0 ? 1.0 / _tempo : 1.0) * Math.Pow(2.0, _pitchSemitones / 12.0));

    private ISampleProvider BuildChain()
    {
        ISampleProvider chain = _source;
        var rate = _source.WaveFormat.SampleRate;
        if (_tempo > 0 && _tempo != 1f)
        {
            // Resampling to rate/tempo and playing at rate speeds the audio up by tempo.
            var resampled = new WdlResamplingSampleProvider(_source, Math.Max(1, (int)Math.Round(rate / _tempo)));
            chain = new RateLabel(resampled, _source.WaveFormat);
        }

        _pitchShifter = new SmbPitchShiftingSampleProvider(chain) { PitchFactor = PitchFactor };
        return _pitchShifter;
    }

    private void UpdatePitch()
    {
        if (_pitchShifter is not null) _pitchShifter.PitchFactor = PitchFactor;
    }

    /// <summary>Reads processed samples; returns 0 once disposed.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        if (_disposed) return 0;
        // Pitch factor 1 passes the resampled audio through the shifter unchanged.
        return _chain.Read(buffer, offset, count);
    }

    public void Dispose() => _disposed = true;

    /// <summary>Presents resampled audio at the source's nominal rate, which is what makes it play faster or slower.</summary>
    private sealed class RateLabel(ISampleProvider inner, WaveFormat format) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = format;

        public int Read(float[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
    }
}
