// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using System.Buffers.Binary;
using System.Threading.Channels;

namespace LiveKit.Rtc;

/// <summary>Reads a remote audio track's frames, converted to the asked rate and channel count.</summary>
public sealed class AudioStream : IAsyncEnumerable<AudioFrameEvent>, IDisposable
{
    private readonly RemoteAudioTrack? _track;
    private readonly Channel<AudioFrameEvent> _frames = Channel.CreateBounded<AudioFrameEvent>(
        new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly object _convertLock = new();
    private double[] _previous = [];
    private double _phase;

    /// <summary>Starts reading <paramref name="track"/> as <paramref name="numChannels"/> channels at <paramref name="sampleRate"/> Hz.</summary>
    public AudioStream(Track track, uint sampleRate = 48000, uint numChannels = 1)
    {
        _sampleRate = (int)sampleRate;
        _channels = (int)Math.Max(1, numChannels);
        _track = track as RemoteAudioTrack;
        if (_track is null)
            Complete();
        else
            _track.Add(this);
    }

    /// <inheritdoc />
    public IAsyncEnumerator<AudioFrameEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        => _frames.Reader.ReadAllAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);

    internal void Push(AudioFrame frame)
    {
        AudioFrame converted;
        lock (_convertLock) converted = Convert(frame);
        if (converted.SamplesPerChannel > 0)
            _frames.Writer.TryWrite(new AudioFrameEvent(converted));
    }

    internal void Complete() => _frames.Writer.TryComplete();

    /// <summary>Mixes to the stream's channel count, then resamples linearly, carrying the phase across frames.</summary>
    private AudioFrame Convert(AudioFrame frame)
    {
        var inChannels = Math.Max(1, frame.NumChannels);
        var frames = Math.Min(frame.SamplesPerChannel, frame.DataBytes.Length / (2 * inChannels));
        var mixed = new double[_channels][];
        for (var c = 0; c < _channels; c++) mixed[c] = new double[frames];
        var pcm = frame.DataBytes;
        for (var i = 0; i < frames; i++)
        {
            if (_channels == inChannels)
            {
                for (var c = 0; c < _channels; c++)
                    mixed[c][i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan((i * inChannels + c) * 2));
            }
            else if (_channels == 1)
            {
                double sum = 0;
                for (var c = 0; c < inChannels; c++)
                    sum += BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan((i * inChannels + c) * 2));
                mixed[0][i] = sum / inChannels;
            }
            else
            {
                for (var c = 0; c < _channels; c++)
                    mixed[c][i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan((i * inChannels + Math.Min(c, inChannels - 1)) * 2));
            }
        }

        if (frame.SampleRate == _sampleRate || frame.SampleRate <= 0 || frames == 0)
            return ToFrame(mixed, frames);

        if (_previous.Length != _channels) _previous = new double[_channels];
        var step = (double)frame.SampleRate / _sampleRate;
        var output = new List<double>[_channels];
        for (var c = 0; c < _channels; c++) output[c] = new List<double>(frames * _sampleRate / frame.SampleRate + 2);
        // Position -1 is the last sample of the previous frame, so frames join without a gap.
        while (_phase <= frames - 1)
        {
            var index = (int)Math.Floor(_phase);
            var fraction = _phase - index;
            for (var c = 0; c < _channels; c++)
            {
                var a = index < 0 ? _previous[c] : mixed[c][index];
                var b = index + 1 < frames ? mixed[c][index + 1] : a;
                output[c].Add(a + (b - a) * fraction);
            }
            _phase += step;
        }
        _phase -= frames;
        for (var c = 0; c < _channels; c++) _previous[c] = mixed[c][frames - 1];
        return ToFrame(output.Select(o => o.ToArray()).ToArray(), output[0].Count);
    }

    private AudioFrame ToFrame(double[][] channels, int frames)
    {
        var data = new byte[frames * _channels * 2];
        for (var i = 0; i < frames; i++)
            for (var c = 0; c < _channels; c++)
                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan((i * _channels + c) * 2),
                    (short)Math.Clamp(Math.Round(channels[c][i]), short.MinValue, short.MaxValue));
        return new AudioFrame(data, _sampleRate, _channels, frames);
    }

    /// <summary>Stops reading the track.</summary>
    public void Dispose()
    {
        _track?.Remove(this);
        Complete();
    }
}
