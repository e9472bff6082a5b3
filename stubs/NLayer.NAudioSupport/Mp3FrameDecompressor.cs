// Stand-in for NLayer.NAudioSupport's Mp3FrameDecompressor (the package is not served): lets
// NAudio's Mp3FileReaderBase hand each MPEG frame to NLayer's managed decoder.
using NAudio.Wave;
using NLayer;

namespace NLayer.NAudioSupport;

/// <summary>
/// Decompresses NAudio <see cref="Mp3Frame"/>s to 32-bit IEEE float PCM with NLayer's <see cref="MpegFrameDecoder"/>.
/// </summary>
public class Mp3FrameDecompressor : IMp3FrameDecompressor
{
    private readonly MpegFrameDecoder _decoder = new();
    private readonly Mp3FrameAdapter _frame = new();

    /// <summary>Creates a decompressor for the MP3 stream described by <paramref name="waveFormat"/>.</summary>
    public Mp3FrameDecompressor(WaveFormat waveFormat)
    {
        OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(waveFormat.SampleRate, waveFormat.Channels);
    }

    /// <summary>Float PCM at the stream's rate and channel count.</summary>
    public WaveFormat OutputFormat { get; }

    /// <summary>Decodes one frame into <paramref name="dest"/>; returns the number of bytes written.</summary>
    public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
    {
        _frame.Load(frame);
        return _decoder.DecodeFrame(_frame, dest, destOffset);
    }

    /// <summary>Clears the decoder's state after a seek.</summary>
    public void Reset() => _decoder.Reset();

    /// <summary>Nothing to release: the decoder is managed.</summary>
    public void Dispose()
    {
    }
}
