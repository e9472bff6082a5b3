using System;

namespace TelreLia.Core.Audio.Signaling;

/// <summary>
/// Renders DTMF symbols (or text, via the data codec) as mono float audio: each symbol is a
/// dual tone with short raised-cosine ramps, separated by silent gaps, with a leading gap.
/// </summary>
public sealed class DtmfEncoder
{
    public int SampleRate { get; }

    /// <summary>Length of each tone.</summary>
    public TimeSpan SymbolDuration { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Silence before the first tone and after every tone.</summary>
    public TimeSpan GapDuration { get; init; } = TimeSpan.FromMilliseconds(60);

    /// <summary>Peak amplitude of the summed tone pair.</summary>
    public float Amplitude { get; init; } = 0.5f;

    /// <summary>Fade-in/fade-out length, capped at a quarter of the tone.</summary>
    public TimeSpan RampDuration { get; init; } = TimeSpan.FromMilliseconds(5);

    public DtmfEncoder(int sampleRate)
    {
        if (sampleRate < 8000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "DTMF needs at least 8 kHz");
        }
        SampleRate = sampleRate;
    }

    public float[] EncodeSymbols(string symbols)
    {
        var toneSamples = (int)(SymbolDuration.TotalSeconds * SampleRate);
        var gapSamples = (int)(GapDuration.TotalSeconds * SampleRate);
        // The quarter-tone cap keeps fade-in and fade-out from overlapping. By default at 8000 Hz
        // this is 40 samples.
        var rampSamples = Math.Min((int)(RampDuration.TotalSeconds * SampleRate), toneSamples / 4);
        // Leading gap, then tone plus gap per symbol. At the defaults and 8000 Hz, "12" needs 480
        // + 2·(800 + 480) = 3040 samples.
        var output = new float[gapSamples + symbols.Length * (toneSamples + gapSamples)];
        var position = gapSamples;

        foreach (var symbol in symbols)
        {
            if (!Dtmf.TryGetFrequencies(symbol, out var firstFrequency, out var secondFrequency))
            {
                throw new ArgumentException($"'{symbol}' is not a DTMF symbol", nameof(symbols));
            }

            // Each sine gets half, so the pair together never exceeds Amplitude.
            var toneAmplitude = Amplitude / 2f;
            for (var i = 0; i < toneSamples; i++)
            {
                // Time restarts at zero for every symbol, so each tone starts at phase zero.
                var time = (double)i / SampleRate;
                var value = toneAmplitude * (Math.Sin(2.0 * Math.PI * firstFrequency * time)
                                             + Math.Sin(2.0 * Math.PI * secondFrequency * time));
                if (rampSamples > 0)
                {
                    if (i < rampSamples)
                    {
                        value *= 0.5 * (1.0 - Math.Cos(Math.PI * i / rampSamples));
                    }
                    else if (i >= toneSamples - rampSamples)
                    {
                        // Mirrors the fade-in, so the last tone sample is weighted zero.
                        value *= 0.5 * (1.0 - Math.Cos(Math.PI * (toneSamples - 1 - i) / rampSamples));
                    }
                }
                output[position + i] = (float)value;
            }
            position += toneSamples + gapSamples;
        }

        return output;
    }

    public float[] EncodeText(string text) => EncodeSymbols(DtmfDataCodec.TextToSymbols(text));

    public static short[] ToPcm16(ReadOnlySpan<float> samples)
    {
        var pcm = new short[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            // Clamping keeps samples beyond ±1.0 from wrapping around when cast to short.
            pcm[i] = (short)Math.Clamp((int)(samples[i] * 32767f), short.MinValue, short.MaxValue);
        }
        return pcm;
    }
}
