using NAudio.Wave;

namespace TelreLia.Io.Audio.Processing;

/// <summary>
/// Circular-buffer-based delay for a PCM stream. When the delay changes, the old
/// and new delay buffers are cross-faded so the change does not click.
/// </summary>
public sealed class DelayLine : ISampleProvider
{
    /// <summary>
    /// The source is pulled outside the lock; only the delay state below is guarded by it.
    /// </summary>
    private readonly ISampleProvider _source;
    private readonly object _lock = new();

    // Current delay
    private float[] _buffer;
    private int _writePos;
    /// <summary>
    /// Counted in interleaved samples, not frames, so it is the buffer length and the modulus for
    /// the write position.
    /// </summary>
    private int _delaySamples;

    // Cross-fade state (for making delay changes click-free)
    private float[]? _oldBuffer;
    private int _oldWritePos;
    private int _oldDelaySamples;
    private int _crossfadeSamplesTotal;
    /// <summary>
    /// Zero means no fade is running; SetDelaySamples starts it at _crossfadeSamplesTotal and Read
    /// counts it down.
    /// </summary>
    private int _crossfadeRemaining;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Initial delay at construction time.</summary>
    public DelayLine(ISampleProvider source, TimeSpan? initialDelay = null)
    {
        _source = source;
        _buffer = Array.Empty<float>();
        _delaySamples = 0;

        // Null, zero or negative delays leave the line as a pass-through with an empty buffer.
        if (initialDelay is { }  d && d > TimeSpan.Zero)
        {
            var samples = ToSamples(d);
            if (samples > 0)
            {
                _delaySamples = samples;
                _buffer = new float[samples];
            }
        }
    }

    /// <summary>Current delay applied. Setting it cross-fades to the new delay.</summary>
    public TimeSpan Delay
    {
        // Samples are interleaved, so divide by channels too: 96000 samples at 48 kHz stereo is 1
        // second.
        get => TimeSpan.FromSeconds(
            (double)_delaySamples / WaveFormat.SampleRate / WaveFormat.Channels);
        set
        {
            var newDelaySamples = ToSamples(value);
            if (newDelaySamples < 0) newDelaySamples = 0;
            SetDelaySamples(newDelaySamples);
        }
    }

    /// <summary>
    /// Truncates toward zero to whole frames; 48 kHz at 10.4 µs gives 0.499 frames, so 0 samples.
    /// </summary>
    private int ToSamples(TimeSpan delay)
        => (int)(delay.TotalSeconds * WaveFormat.SampleRate) * WaveFormat.Channels;

    private void SetDelaySamples(int newDelaySamples)
    {
        lock (_lock)
        {
            // An unchanged value must not restart the fade or drop the buffered audio.
            if (newDelaySamples == _delaySamples) return;

            // ~10 ms cross-fade to smooth out the transition
            var xfSec = 0.010;
            // At 48 kHz stereo this is 960 samples; the floor of 1 keeps the progress division
            // from hitting zero.
            var xfSamples = (int)(xfSec * WaveFormat.SampleRate * WaveFormat.Channels);
            xfSamples = Math.Max(xfSamples, 1);

            // The old buffer keeps running through the fade, so a setter call mid-fade drops the
            // earlier old buffer and restarts the fade from here.
            _oldBuffer = _buffer;
            _oldWritePos = _writePos;
            _oldDelaySamples = _delaySamples;

            _delaySamples = newDelaySamples;
            // The new buffer starts silent, so the new path outputs zeros for its first delay
            // length while the fade brings it in.
            _buffer = newDelaySamples > 0 ? new float[newDelaySamples] : [];
            _writePos = 0;

            _crossfadeSamplesTotal = xfSamples;
            _crossfadeRemaining = xfSamples;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        // A short source read is padded with silence so the full count is always returned.
        if (read < count) Array.Clear(buffer, offset + read, count - read);

        lock (_lock)
        {
            // Nothing to delay and no fade pending: the source data is already in place.
            if (_delaySamples == 0 && _crossfadeRemaining == 0)
            {
                return count;
            }

            for (var i = 0; i < count; i++)
            {
                var input = buffer[offset + i];

                // Write input into the new (current) delay buffer, read delayed output.
                float newOutput;
                if (_delaySamples > 0)
                {
                    newOutput = _buffer[_writePos];
                    _buffer[_writePos] = input;
                    _writePos = (_writePos + 1) % _delaySamples;
                }
                else
                {
                    newOutput = input;
                }

                // During cross-fade, also run the old buffer so we can blend.
                if (_crossfadeRemaining > 0 && _oldBuffer is not null)
                {
                    float oldOutput;
                    if (_oldDelaySamples > 0)
                    {
                        oldOutput = _oldBuffer[_oldWritePos];
                        _oldBuffer[_oldWritePos] = input;
                        _oldWritePos = (_oldWritePos + 1) % _oldDelaySamples;
                    }
                    else
                    {
                        oldOutput = input;
                    }

                    // Linear cross-fade: old fades out, new fades in.
                    var progress = 1f - (float)_crossfadeRemaining / _crossfadeSamplesTotal;
                    newOutput = oldOutput * (1f - progress) + newOutput * progress;
                    _crossfadeRemaining--;

                    if (_crossfadeRemaining == 0)
                    {
                        // Releases the old buffer once the fade ends so later blocks skip this
                        // branch.
                        _oldBuffer = null;
                    }
                }

                buffer[offset + i] = newOutput;
            }
        }

        return count;
    }
}
