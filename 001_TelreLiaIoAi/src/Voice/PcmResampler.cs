using System;
using System.Collections.Generic;

namespace TelreLia.Io.Ai.Voice;

/// <summary>
/// Linear resampler for mono s16le PCM.
/// </summary>
internal sealed class PcmResampler
{
    readonly int _fromRate;
    readonly int _toRate;
    readonly List<short> _pending = new();
    // Position of the next output sample past _pending[0], in units of 1/_toRate source samples.
    long _phase;

    public PcmResampler(int fromRate, int toRate)
    {
        if (fromRate <= 0 || toRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(fromRate), "Sample rates must be positive");
        _fromRate = fromRate;
        _toRate = toRate;
    }

    /// <summary>
    /// Input must be mono 16-bit little-endian; a trailing odd byte is dropped, not carried to the
    /// next call.
    /// </summary>
    public byte[] Resample(ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length < 2 && _pending.Count == 0)
            return Array.Empty<byte>();

        var inCount = pcm.Length / 2;
        for (var i = 0; i < inCount; i++)
        {
            var s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
            _pending.Add(s);
        }

        if (_fromRate == _toRate)
        {
            var passthrough = SamplesToBytes(_pending);
            _pending.Clear();
            return passthrough;
        }

        // Need a fixed source window; retain enough overlap for interpolation.
        if (_pending.Count < 2)
            return Array.Empty<byte>();

        // Output covers only the span between the first and last pending sample. Example, 16→24
        // kHz with 321 pending samples: 320 × 24000 / 16000 = 480 outputs.
        var span = (long)(_pending.Count - 1) * _toRate - _phase;
        var outCount = span <= 0 ? 0 : (int)((span + _fromRate - 1) / _fromRate);
        if (outCount <= 0)
            return Array.Empty<byte>();

        var output = new short[outCount];
        for (var j = 0; j < outCount; j++)
        {
            var srcPos = (double)(_phase + (long)j * _fromRate) / _toRate;
            var i0 = (int)srcPos;
            var frac = srcPos - i0;
            var s0 = _pending[i0];
            var s1 = _pending[Math.Min(i0 + 1, _pending.Count - 1)];
            // The interpolated value is clamped to the 16-bit range before it is cast.
            output[j] = (short)Math.Clamp(s0 + (s1 - s0) * frac, short.MinValue, short.MaxValue);
        }

        // Consumed is the whole part of the next output position, capped so at least one sample
        // stays as the left edge for the next chunk; the remainder is kept in _phase. In the
        // example, 480 × 16000 / 24000 = 320 are removed and 1 is kept.
        var next = _phase + (long)outCount * _fromRate;
        var consumed = (int)(next / _toRate);
        consumed = Math.Clamp(consumed, 0, _pending.Count - 1);
        _pending.RemoveRange(0, consumed);
        _phase = next - (long)consumed * _toRate;

        return SamplesToBytes(output);
    }

    public void Reset()
    {
        _pending.Clear();
        _phase = 0;
    }

    static byte[] SamplesToBytes(IReadOnlyList<short> samples)
    {
        var bytes = new byte[samples.Count * 2];
        for (var i = 0; i < samples.Count; i++)
        {
            var s = samples[i];
            bytes[i * 2] = (byte)(s & 0xFF);
            bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return bytes;
    }
}
