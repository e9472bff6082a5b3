// Stand-in for NAudio.Vorbis's VorbisWaveReader (the package is not served): an NAudio WaveStream
// whose Ogg Vorbis decoding is handed to NVorbis.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

/// <summary>
/// Reads an Ogg Vorbis file as a 32-bit IEEE float <see cref="WaveStream"/>; NVorbis decodes it.
/// </summary>
public class VorbisWaveReader : WaveStream
{
    private readonly VorbisReader _reader;
    private float[] _floatBuffer = Array.Empty<float>();

    /// <summary>Opens the Ogg Vorbis file at <paramref name="fileName"/>.</summary>
    public VorbisWaveReader(string fileName)
    {
        _reader = new VorbisReader(fileName);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    /// <summary>Float format at the file's rate and channel count.</summary>
    public override WaveFormat WaveFormat { get; }

    /// <summary>Decoded length in bytes (total frames times the block size).</summary>
    public override long Length => _reader.TotalSamples * WaveFormat.BlockAlign;

    /// <summary>Position in decoded bytes; setting it seeks NVorbis to the matching frame.</summary>
    public override long Position
    {
        get => _reader.SamplePosition * WaveFormat.BlockAlign;
        set => _reader.SamplePosition = Math.Clamp(value / WaveFormat.BlockAlign, 0L, _reader.TotalSamples);
    }

    /// <summary>Decodes up to <paramref name="count"/> bytes of float samples into <paramref name="buffer"/>.</summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        var floats = count / sizeof(float);
        floats -= floats % WaveFormat.Channels;
        if (_floatBuffer.Length < floats)
        {
            _floatBuffer = new float[floats];
        }

        var read = _reader.ReadSamples(_floatBuffer, 0, floats);
        Buffer.BlockCopy(_floatBuffer, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    /// <summary>Releases the NVorbis reader.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _reader.Dispose();
        }

        base.Dispose(disposing);
    }
}
