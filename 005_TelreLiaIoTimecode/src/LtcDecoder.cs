namespace TelreLia.Io.Timecode;

using TelreLia.Core.Timecode;

/// <summary>
/// Decodes SMPTE 12M LTC (Linear Timecode) from audio samples.
/// Level transitions give the biphase-mark bits, the sync word (in either play direction) marks
/// each 80-bit frame, and the frame's BCD fields, drop-frame flag and measured period give its
/// timecode and frame rate.
/// </summary>
public class LtcDecoder
{
    private const int BitsPerFrame = 80;
    /// <summary>Bits 64-79 in the order they arrive in forward play: 0011 1111 1111 1101.</summary>
    private const ushort ForwardSync = 0x3FFD;
    /// <summary>The same sync word as it arrives when the code is played backwards.</summary>
    private const ushort ReverseSync = 0xBFFC;
    /// <summary>Signal below this level is silence, whatever the recent peak.</summary>
    private const float MinThreshold = 0.01f;
    private static readonly UInt128 WindowMask = (UInt128.One << BitsPerFrame) - 1;

    private static readonly FrameRate[] NonDropRates =
    {
        FrameRate.Fps23_976, FrameRate.Fps24, FrameRate.Fps25, FrameRate.Fps29_97, FrameRate.Fps30
    };

    private readonly int _sampleRate;
    private readonly double _minBitSamples;
    private readonly double _maxBitSamples;
    private readonly float _peakDecay;
    private readonly long[] _bitStarts = new long[BitsPerFrame];

    private long _sampleIndex;
    private int _level;
    private float _peak;
    private long _quietSince;
    private long _lastEdge;
    private double _bitSamples;
    private bool _halfBitPending;
    private UInt128 _window;
    private long _bitCount;

    /// <summary>Raised for every complete frame, on the thread that calls ProcessSamples.</summary>
    public event EventHandler<LtcDecodeEventArgs>? FrameDecoded;

    public LtcDecoder(int sampleRate)
    {
        _sampleRate = sampleRate;
        // LTC runs at 23.976 to 30 frames of 80 bits a second; the bounds leave room for varispeed.
        _minBitSamples = sampleRate / (32.0 * BitsPerFrame);
        _maxBitSamples = sampleRate / (22.0 * BitsPerFrame);
        // The peak follows the signal level with a 50 ms release.
        _peakDecay = (float)Math.Exp(-1.0 / (0.05 * sampleRate));
        Reset();
    }

    /// <summary>
    /// Forgets all signal, bit and frame state, as before the first sample.
    /// </summary>
    public void Reset()
    {
        _sampleIndex = 0;
        _level = 0;
        _peak = 0;
        _quietSince = -1;
        _lastEdge = -1;
        // Midway between the 24 and 30 fps bit lengths, so the first bits of any rate sort right.
        _bitSamples = _sampleRate / (27.0 * BitsPerFrame);
        _halfBitPending = false;
        ClearBits();
    }

    /// <summary>
    /// Decodes a block of mono samples, raising FrameDecoded for each frame completed in it.
    /// State carries over between calls, so a frame may span several blocks.
    /// </summary>
    public void ProcessSamples(float[] samples)
    {
        foreach (float sample in samples)
        {
            ProcessSample(sample);
            _sampleIndex++;
        }
    }

    private void ProcessSample(float sample)
    {
        _peak = Math.Max(Math.Abs(sample), _peak * _peakDecay);
        // Hysteresis at a quarter of the recent peak keeps noise around zero from making edges.
        float threshold = Math.Max(MinThreshold, _peak * 0.25f);
        int level = sample > threshold ? 1 : sample < -threshold ? -1 : 0;

        if (level == 0)
        {
            // A transition passes zero within a sample or two; resting there for half a bit is
            // silence, after which the next edge starts afresh.
            if (_quietSince < 0)
                _quietSince = _sampleIndex;
            else if (_level != 0 && _sampleIndex - _quietSince > _bitSamples / 2)
                _level = 0;
            return;
        }

        _quietSince = -1;
        if (level == _level)
            return;

        bool fromSilence = _level == 0;
        _level = level;
        OnEdge(_sampleIndex, fromSilence);
    }

    private void OnEdge(long edge, bool fromSilence)
    {
        long previous = _lastEdge;
        _lastEdge = edge;
        double interval = edge - previous;

        // The first edge after silence, or after a pause longer than any bit, only marks time.
        if (previous < 0 || fromSilence || interval > _bitSamples * 1.5)
        {
            _halfBitPending = false;
            ClearBits();
            return;
        }

        if (interval > _bitSamples * 0.75)
        {
            // A whole bit with no mid-bit transition is a 0.
            _halfBitPending = false;
            AdaptBitLength(interval);
            AddBit(false, previous);
        }
        else if (!_halfBitPending)
        {
            // A transition half-way through a bit makes it a 1; the next short interval closes it.
            _halfBitPending = true;
            AdaptBitLength(interval * 2);
            AddBit(true, previous);
        }
        else
        {
            _halfBitPending = false;
            AdaptBitLength(interval * 2);
        }
    }

    private void AdaptBitLength(double measured)
    {
        _bitSamples = Math.Clamp(_bitSamples + (measured - _bitSamples) * 0.25, _minBitSamples, _maxBitSamples);
    }

    private void ClearBits()
    {
        _window = UInt128.Zero;
        _bitCount = 0;
    }

    private void AddBit(bool bit, long start)
    {
        _window = ((_window << 1) | (bit ? UInt128.One : UInt128.Zero)) & WindowMask;
        _bitStarts[_bitCount % BitsPerFrame] = start;
        _bitCount++;
        if (_bitCount < BitsPerFrame)
            return;

        // The window holds the last 80 bits, the earliest in its top bit. Forward play ends a
        // frame with the sync word; backward play begins one with the reversed word.
        if ((ushort)(_window & 0xFFFF) == ForwardSync)
            DecodeFrame(reverse: false);
        else if ((ushort)(_window >> 64) == ReverseSync)
            DecodeFrame(reverse: true);
    }

    private void DecodeFrame(bool reverse)
    {
        int frameUnits = Field(reverse, 0, 4);
        int frameTens = Field(reverse, 8, 2);
        bool dropFrame = Bit(reverse, 10);
        int secondUnits = Field(reverse, 16, 4);
        int secondTens = Field(reverse, 24, 3);
        int minuteUnits = Field(reverse, 32, 4);
        int minuteTens = Field(reverse, 40, 3);
        int hourUnits = Field(reverse, 48, 4);
        int hourTens = Field(reverse, 56, 2);

        // Digits out of BCD range mean the sync word was matched inside other data.
        if (frameUnits > 9 || secondUnits > 9 || minuteUnits > 9 || hourUnits > 9
            || secondTens > 5 || minuteTens > 5 || hourTens * 10 + hourUnits > 23)
            return;

        var frameRate = dropFrame ? FrameRate.Fps29_97DropFrame : NearestRate(_sampleRate / MeasureFrameSamples());
        var timecode = new Timecode(
            hourTens * 10 + hourUnits,
            minuteTens * 10 + minuteUnits,
            secondTens * 10 + secondUnits,
            frameTens * 10 + frameUnits);

        FrameDecoded?.Invoke(this, new LtcDecodeEventArgs { Timecode = timecode, FrameRate = frameRate });
    }

    /// <summary>
    /// Frame bit <paramref name="index"/> (0-79, SMPTE numbering) from the window.
    /// </summary>
    private bool Bit(bool reverse, int index)
    {
        int position = reverse ? index : BitsPerFrame - 1 - index;
        return ((_window >> position) & UInt128.One) != UInt128.Zero;
    }

    /// <summary>
    /// A BCD digit stored least significant bit first from frame bit <paramref name="offset"/>.
    /// </summary>
    private int Field(bool reverse, int offset, int width)
    {
        int value = 0;
        for (int i = 0; i < width; i++)
        {
            if (Bit(reverse, offset + i))
                value |= 1 << i;
        }
        return value;
    }

    /// <summary>
    /// The frame period in samples: 80 times the least-squares slope of the frame's bit start
    /// positions, which is fine enough to tell 29.97 from 30 and 23.976 from 24 within one frame.
    /// </summary>
    private double MeasureFrameSamples()
    {
        const double meanIndex = (BitsPerFrame - 1) / 2.0;
        double meanStart = 0;
        for (int k = 0; k < BitsPerFrame; k++)
            meanStart += _bitStarts[(_bitCount + k) % BitsPerFrame];
        meanStart /= BitsPerFrame;

        double covariance = 0, variance = 0;
        for (int k = 0; k < BitsPerFrame; k++)
        {
            // The ring's oldest entry, at _bitCount modulo 80, is the frame's first bit.
            double start = _bitStarts[(_bitCount + k) % BitsPerFrame];
            covariance += (k - meanIndex) * (start - meanStart);
            variance += (k - meanIndex) * (k - meanIndex);
        }
        return covariance / variance * BitsPerFrame;
    }

    private static FrameRate NearestRate(double fps)
        => NonDropRates.MinBy(rate => Math.Abs(rate.Fps - fps))!;
}
