using TelreLia.Io.Audio.Abstractions;

namespace TelreLia.Io.Audio;

/// <summary>
/// Receive-only IAudioSource for a pinned hardware channel map: one ring per
/// destination channel, written by the WebRTC receive tap and drained by the mix
/// render loop.
/// </summary>
public sealed class ChannelMappedPcmSource : IAudioSource
{
    /// <summary>
    /// Samples per channel ring; 8192 is about 170 ms at 48 kHz.
    /// </summary>
    private const int RingCap = 8192;

    private readonly object _gate = new();
    private readonly float[][] _rings; // [channel] circular
    /// <summary>
    /// Indices only grow and may wrap; w - r never exceeds RingCap and the slot is the
    /// unsigned index % RingCap.
    /// </summary>
    private readonly int[] _write;     // monotonic write index
    private readonly int[] _read;      // monotonic read index
    private volatile bool _active;

    public ChannelMappedPcmSource(int sampleRate, int channels, string? name = null)
    {
        var ch = Math.Clamp(channels, 1, 256);
        // Channels are clamped to 1–256; a non-positive rate falls back to 48000.
        Format = new AudioFormat(sampleRate > 0 ? sampleRate : 48000, ch, 32);
        Name = string.IsNullOrWhiteSpace(name) ? "WebRTC I/O map" : name!;
        _rings = new float[ch][];
        _write = new int[ch];
        _read = new int[ch];
        for (var c = 0; c < ch; c++) _rings[c] = new float[RingCap];
        _active = true;
    }

    public string Id { get; } = Guid.NewGuid().ToString();

    public string Name { get; }

    public AudioFormat Format { get; }

    public bool IsActive => _active;

    /// <summary>Receive-thread side: push one channel of planar float audio.</summary>
    public void PushMono(int destChannel0, ReadOnlySpan<float> samples)
    {
        if (!_active || destChannel0 < 0 || destChannel0 >= Format.Channels || samples.Length == 0)
            return;
        lock (_gate)
        {
            var ring = _rings[destChannel0];
            var w = _write[destChannel0];
            var r = _read[destChannel0];
            for (var i = 0; i < samples.Length; i++)
            {
                ring[(int)((uint)w % RingCap)] = samples[i];
                w++;
                // When the writer laps the reader the read index moves up, so only the newest
                // RingCap samples remain.
                if (w - r > RingCap) r = w - RingCap;
            }
            _write[destChannel0] = w;
            _read[destChannel0] = r;
        }
    }

    /// <summary>Render-thread side: fill the interleaved mix block, padding missing samples with silence.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        if (!_active)
        {
            // An inactive source writes silence but reports 0 samples.
            Array.Clear(buffer, offset, count);
            return 0;
        }
        var channels = Format.Channels;
        if (channels < 1) return 0;
        // A count that is not a multiple of channels leaves the remainder untouched.
        var frames = count / channels;
        lock (_gate)
        {
            var o = offset;
            for (var f = 0; f < frames; f++)
            {
                for (var c = 0; c < channels; c++)
                {
                    var r = _read[c];
                    var w = _write[c];
                    // Each channel underruns on its own and is padded with silence; the return
                    // value counts padding as samples.
                    if (w - r > 0)
                    {
                        buffer[o++] = _rings[c][(int)((uint)r % RingCap)];
                        _read[c] = r + 1;
                    }
                    else
                    {
                        buffer[o++] = 0f;
                    }
                }
            }
        }
        return frames * channels;
    }

    /// <summary>Marks the source inactive; further reads return silence.</summary>
    public void Stop() => _active = false;
}
