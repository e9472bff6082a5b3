using System;

namespace TelreLia.Core.Audio.Signaling;

/// <summary>
/// One DTMF tone heard on the input — the symbol, how loud it was and where in the stream it
/// started.
/// </summary>
public sealed record DtmfDetection(char Symbol, double LevelDb, TimeSpan Offset);

/// <summary>
/// Streaming DTMF detector: feed it samples, get <see cref="ToneDetected"/> callbacks when a
/// touch tone is recognised.
/// </summary>
/// <remarks>
/// Samples are collected into 25.6 ms blocks; each completed block is analysed with the Goertzel
/// algorithm on the eight DTMF frequencies (no FFT needed — a handful of multiply-adds per block).
/// Analysis-only — never touches the audio path.
/// </remarks>
public sealed partial class DtmfDetector
{
    /// <summary>
    /// At 8000 Hz this gives 204-sample blocks and at 48000 Hz 1228, so every rate gets about the
    /// same bin width.
    /// </summary>
    private const double BlockSeconds = 0.0256;   // 25.6 ms ≈ 40 Hz bin resolution

    public event Action<DtmfDetection>? ToneDetected;

    private readonly int _blockSize;
    private readonly float[] _block;
    private readonly double[] _coeffRow = new double[4];
    private readonly double[] _coeffCol = new double[4];
    private int _blockFill;
    private long _samplesConsumed;

    private char _candidate;
    private int _candidateBlocks;
    private double _candidatePeakDb;
    private char _activeSymbol;

    public int SampleRate { get; }

    /// <summary>Blocks a symbol must keep dominating before it is reported.</summary>
    public int ConfirmBlocks { get; init; } = 2;

    /// <summary>Minimum per-tone level; weaker candidates are ignored as noise.</summary>
    public double MinLevelDb { get; init; } = -45;

    /// <summary>A tone must beat the other frequencies in its group by this factor.</summary>
    public double DominanceRatio { get; init; } = 4.0;     // ≈ 6 dB

    /// <summary>Minimum share of block energy the two tones must hold together.</summary>
    public double TonePurity { get; init; } = 0.5;

    public DtmfDetector(int sampleRate)
    {
        // At 8000 Hz or more the block is at least 204 samples.
        if (sampleRate < 8000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "DTMF needs at least 8 kHz");
        }
        SampleRate = sampleRate;
        _blockSize = Math.Max(64, (int)(sampleRate * BlockSeconds));
        _block = new float[_blockSize];
        for (var i = 0; i < 4; i++)
        {
            // Coefficients depend only on rate and block size, so they are computed once and
            // reused for every block.
            _coeffRow[i] = GoertzelCoefficient(Dtmf.RowFrequencies[i], sampleRate, _blockSize);
            _coeffCol[i] = GoertzelCoefficient(Dtmf.ColFrequencies[i], sampleRate, _blockSize);
        }
    }

    /// <summary>
    /// Example: 1000 Hz at 8000 Hz in 204 samples is 25.5 cycles, rounded to 26, so the bin centre
    /// is 26·8000/204 ≈ 1019.6 Hz.
    /// </summary>
    private static double GoertzelCoefficient(double frequency, int sampleRate, int blockSize)
    {
        // Use the integer number of cycles per block (the Goertzel convention).
        var cycles = Math.Round(blockSize * frequency / sampleRate);
        return 2.0 * Math.Cos(2.0 * Math.PI * cycles / blockSize);
    }

    /// <summary>Feed mono float samples in order.</summary>
    public void Feed(ReadOnlySpan<float> samples)
    {
        foreach (var sample in samples)
        {
            // A part-filled block carries over to the next Feed call; a block is analysed only
            // once it is full.
            _block[_blockFill++] = sample;
            _samplesConsumed++;
            if (_blockFill == _blockSize)
            {
                AnalyzeBlock();
                _blockFill = 0;
            }
        }
    }

    /// <summary>Feed mono PCM16 samples.</summary>
    public void Feed(ReadOnlySpan<short> samples)
    {
        foreach (var sample in samples)
        {
            // Dividing by 32768 maps -32768 to exactly -1.0 and 32767 to just under 1.0.
            _block[_blockFill++] = sample / 32768.0f;
            _samplesConsumed++;
            if (_blockFill == _blockSize)
            {
                AnalyzeBlock();
                _blockFill = 0;
            }
        }
    }

    /// <summary>
    /// Clearing the candidate as well means even a repeat of the same symbol must be confirmed
    /// again.
    /// </summary>
    private void EndOfTone()
    {
        _activeSymbol = '\0';
        _candidate = '\0';
        _candidateBlocks = 0;
    }

    /// <summary>
    /// Returns squared magnitude: a sinusoid of amplitude A that fits the bin gives about (A·N/2)².
    /// </summary>
    private double GoertzelPower(double coeff)
    {
        // Run the Goertzel recurrence over the last block.
        var s1 = 0.0;
        var s2 = 0.0;
        for (var i = 0; i < _blockSize; i++)
        {
            var s0 = _block[i] + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        // Standard Goertzel output: power, not amplitude.
        return s1 * s1 + s2 * s2 - coeff * s1 * s2;
    }

    /// <summary>
    /// Power ratios, so 4.0 is about 6 dB. Example: best 8 against 2 passes and against 2.1 fails;
    /// equality passes.
    /// </summary>
    private bool Dominates(ReadOnlySpan<double> powers, int best)
    {
        for (var i = 0; i < powers.Length; i++)
        {
            if (i != best && powers[best] < powers[i] * DominanceRatio)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Share of the block's energy held by one tone, taking the tone's energy as 2·power/N from
    /// its Goertzel power. Returns 0 for silence.
    /// </summary>
    private double ToneEnergyFraction(double tonePower, double totalEnergy)
    {
        // With power ≈ A²N²/4, 2·power/N = A²N/2, the sum of squares of that sinusoid over the
        // block.
        var toneEnergy = 2.0 * tonePower / _blockSize;
        return totalEnergy > 0 ? toneEnergy / totalEnergy : 0;
    }

    /// <summary>
    /// Ties go to the lower index; an empty span returns 0.
    /// </summary>
    private static int ArgMax(ReadOnlySpan<double> values)
    {
        var best = 0;
        for (var i = 1; i < values.Length; i++)
        {
            if (values[i] > values[best])
            {
                best = i;
            }
        }
        return best;
    }
}
