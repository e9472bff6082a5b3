/*
 * Opens an audio file with an NAudio reader chosen by its extension and turns it into a float
 * stream of 48 kHz stereo. Encodings other than PCM and IEEE float are first converted through
 * MediaFoundation or ACM, which works only on Windows. Mono input is widened to stereo, input with
 * more than two channels is cut to stereo, and anything not at 48 kHz is resampled. AudioDecoder
 * keeps both ends of that chain: the underlying WaveStream for seeking, position and disposal, and
 * the last sample provider for reads. AudioMetadataReader opens the same readers only to read
 * format fields, then disposes them at once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Vorbis;
using NLayer.NAudioSupport;

namespace TelreLia.Io.Audio;

/// <summary>
/// Decodes audio files (WAV/MP3/FLAC/OGG/M4A/AAC/AIFF) to float samples.
/// </summary>
public class AudioDecoder : IDisposable
{
    private readonly WaveStream _sourceStream;
    private readonly ISampleProvider _sampleProvider;
    private bool _disposed;

    private const int TargetSampleRate = 48000;
    private const int TargetChannels = 2;

    public int SampleRate { get; }
    public int Channels { get; }
    public TimeSpan Duration { get; }
    public long TotalSamples { get; }

    private AudioDecoder(WaveStream sourceStream, ISampleProvider sampleProvider)
    {
        _sourceStream = sourceStream;
        _sampleProvider = sampleProvider;
        // These come from the end of the conversion chain, so they describe the converted output
        // (48000 Hz, 2 channels) and not the file.
        SampleRate = sampleProvider.WaveFormat.SampleRate;
        Channels = sampleProvider.WaveFormat.Channels;
        Duration = sourceStream.TotalTime;
        // Counts interleaved samples in the output format: 2.5 s at 48000 Hz stereo gives 2.5 ×
        // 48000 × 2 = 240000.
        TotalSamples = (long)(Duration.TotalSeconds * SampleRate * Channels);
    }

    public static AudioDecoder Open(string filePath)
    {
        // Matching ignores case. A path with no extension gives an empty string and falls to the
        // NotSupportedException branch.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        WaveStream sourceStream = extension switch
        {
            ".ogg" => new VorbisWaveReader(filePath),
            ".mp3" => new Mp3FileReaderBase(filePath, mp3Format =>
                new Mp3FrameDecompressor(mp3Format)),
            ".wav" => new WaveFileReader(filePath),
            ".aif" or ".aiff" => new AiffFileReader(filePath),
            ".m4a" or ".mp4" or ".aac" or ".flac" => CreateMediaFoundationReader(filePath),
            _ => throw new NotSupportedException($"Audio format not supported: {extension}")
        };

        // If any conversion step throws, the catch disposes whatever stream sourceStream holds at
        // that point. OpenViaMfOrAcm may already have swapped it through the ref parameter.
        try
        {
            // Convert to sample provider only for supported PCM/IEEE Float. Other encodings (MS-ADPCM,
            // A-law, mu-law, etc.) go through MediaFoundation or ACM first.
            ISampleProvider sampleProvider;
            if (sourceStream.WaveFormat.Encoding == WaveFormatEncoding.Pcm ||
                sourceStream.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                sampleProvider = sourceStream.ToSampleProvider();
            }
            else
            {
                // Passed by ref so the helper can replace the stream the decoder ends up owning
                // with the MediaFoundation or ACM stream.
                sampleProvider = OpenViaMfOrAcm(filePath, ref sourceStream);
            }

            // Convert to stereo if needed
            if (sampleProvider.WaveFormat.Channels == 1)
            {
                // Channel layout is fixed before resampling, so the resampler always gets one or
                // two channels.
                sampleProvider = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(sampleProvider);
            }
            else if (sampleProvider.WaveFormat.Channels > 2)
            {
                // Downmix to stereo for >2 channels
                sampleProvider = new StereoDownmixSampleProvider(sampleProvider);
            }

            // Resample to 48kHz if needed
            if (sampleProvider.WaveFormat.SampleRate != TargetSampleRate)
            {
                // Only runs when the rate differs; a 44100 Hz source becomes 48000 Hz output.
                sampleProvider = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(
                    sampleProvider,
                    TargetSampleRate
                );
            }

            return new AudioDecoder(sourceStream, sampleProvider);
        }
        catch
        {
            sourceStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Falls back to MediaFoundation or ACM to decode non-PCM encodings (MS-ADPCM, compressed
    /// WAV, etc.).
    ///
    /// Disposes the original WaveStream when it switches to the MediaFoundation reader.
    /// </summary>
    private static ISampleProvider OpenViaMfOrAcm(string filePath, ref WaveStream sourceStream)
    {
        // Captured before any swap, so the error message names the file's own encoding.
        var encoding = sourceStream.WaveFormat.Encoding;

        // Throws before any new stream is opened; Open's catch then disposes the original reader.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new NotSupportedException(
                $"Non-PCM WAV encoding '{encoding}' requires Windows MediaFoundation or ACM " +
                $"for conversion. Re-encode the file to standard PCM or IEEE-float WAV before uploading.");
        }

        Exception? mfError = null;

        try
        {
            // Reopens the file by path rather than wrapping the existing stream.
            var mfReader = new MediaFoundationReader(filePath);
            try
            {
                var mfProvider = mfReader.ToSampleProvider();
                // The original reader is disposed and replaced only after the MediaFoundation
                // provider is built. A failure leaves sourceStream untouched for the ACM attempt.
                sourceStream.Dispose();
                sourceStream = mfReader;
                return mfProvider;
            }
            catch
            {
                mfReader.Dispose();
                throw;
            }
        }
        catch (Exception ex)
        {
            // Kept only so the final error can report both failures.
            mfError = ex;
        }

        // MediaFoundation failed — try ACM conversion at the source's native rate and at 16-bit.
        var nativeRate = sourceStream.WaveFormat.SampleRate;
        // ACM targets 16-bit PCM at the source's own rate and channel count; Open does the stereo
        // and 48 kHz steps afterwards. For example, 22050 Hz mono ADPCM becomes 22050 Hz 16-bit
        // mono PCM.
        var conversionWaveFormat = new WaveFormat(nativeRate, 16, sourceStream.WaveFormat.Channels);
        try
        {
            var acmStream = new WaveFormatConversionStream(conversionWaveFormat, sourceStream);
            // Assigned only after the constructor succeeds; if construction throws, the caller
            // still holds and disposes the original stream.
            sourceStream = acmStream;
            return acmStream.ToSampleProvider();
        }
        catch (Exception acmEx)
        {
            // Joins both failure messages; "n/a" appears only if MediaFoundation raised no error.
            throw new NotSupportedException(
                $"Audio encoding '{encoding}' is not supported. " +
                $"Convert to WAV (PCM), MP3, or OGG. " +
                $"(MediaFoundation: {mfError?.Message ?? "n/a"}; ACM: {acmEx.Message})",
                acmEx);
        }
    }

    /// <summary>
    /// Only used for the container formats that have no managed reader here; constructor failures
    /// are rethrown as NotSupportedException.
    /// </summary>
    private static WaveStream CreateMediaFoundationReader(string filePath)
    {
        // MediaFoundation is Windows-only
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new NotSupportedException(
                $"Cannot read {Path.GetExtension(filePath)} file on this platform. " +
                $"FLAC, M4A, and AAC decoding requires Windows MediaFoundation. " +
                $"Upload a WAV, MP3, or OGG file instead.");
        }

        try
        {
            return new MediaFoundationReader(filePath);
        }
        catch (Exception ex)
        {
            throw new NotSupportedException(
                $"Cannot read {Path.GetExtension(filePath)} file. " +
                $"MediaFoundation not available. Error: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// count and the return value are in interleaved samples, not frames, and describe the
    /// converted 48 kHz stereo output.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        return _sampleProvider.Read(buffer, offset, count);
    }

    public ISampleProvider GetSampleProvider()
    {
        return _sampleProvider;
    }

    public void Seek(TimeSpan position)
    {
        // Seeks the source stream below the conversion chain, converting time to a byte offset in
        // that stream's format. For 44100 Hz 16-bit stereo (176400 B/s, BlockAlign 4), 1.00001 s
        // gives 176401, which rounds down to 176400.
        var seekByte = (long)(position.TotalSeconds * _sourceStream.WaveFormat.AverageBytesPerSecond);
        seekByte -= seekByte % _sourceStream.WaveFormat.BlockAlign;
        // Clamping keeps negative times and times past the end within the stream.
        _sourceStream.Position = Math.Clamp(seekByte, 0L, _sourceStream.Length);
    }

    /// <summary>
    /// Read from the source stream, so it follows Seek directly.
    /// </summary>
    public TimeSpan Position => _sourceStream.CurrentTime;

    public void Dispose()
    {
        // The flag makes repeated Dispose calls a no-op.
        if (!_disposed)
        {
            _sourceStream.Dispose();
            _disposed = true;
        }
    }
}

/// <summary>
/// Downmixes multi-channel audio to stereo.
/// </summary>
internal class StereoDownmixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _sourceChannels;
    /// <summary>
    /// Not readonly because Read grows it when a caller asks for more than it holds.
    /// </summary>
    private float[] _sourceBuffer;

    public WaveFormat WaveFormat { get; }

    public StereoDownmixSampleProvider(ISampleProvider source)
    {
        _source = source;
        _sourceChannels = source.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        // Starts with room for 4096 frames of the source layout.
        _sourceBuffer = new float[4096 * _sourceChannels];
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Converts the requested stereo samples to frames, then to source samples. A count of 1024
        // from 6-channel input needs 512 frames, which is 3072 source samples. With an odd count
        // the last sample is left unwritten.
        var sourceSamplesNeeded = count / 2 * _sourceChannels;
        if (_sourceBuffer.Length < sourceSamplesNeeded)
        {
            // The buffer only ever grows, so later smaller reads reuse it.
            _sourceBuffer = new float[sourceSamplesNeeded];
        }

        var sourceSamplesRead = _source.Read(_sourceBuffer, 0, sourceSamplesNeeded);
        // A trailing partial frame from the source is dropped.
        var framesRead = sourceSamplesRead / _sourceChannels;

        for (int frame = 0; frame < framesRead; frame++)
        {
            int srcIndex = frame * _sourceChannels;
            int dstIndex = offset + frame * 2;

            // Simple downmix: L = first channel, R = second channel (or first if mono)
            buffer[dstIndex] = _sourceBuffer[srcIndex];
            // Keeps channels one and two as left and right; the other channels are discarded, not
            // mixed in.
            buffer[dstIndex + 1] = _sourceChannels > 1 ? _sourceBuffer[srcIndex + 1] : _sourceBuffer[srcIndex];
        }

        // Returns samples written, two per frame.
        return framesRead * 2;
    }
}

/// <summary>
/// Audio file metadata (duration, sample rate, channels, etc.).
/// </summary>
public static class AudioMetadataReader
{
    /// <summary>
    /// Reads format fields from the reader as it opens, with no conversion, so a compressed WAV
    /// reports its own encoded bit depth.
    /// </summary>
    public static AudioMetadata Read(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        WaveStream sourceStream = extension switch
        {
            ".ogg" => new VorbisWaveReader(filePath),
            ".mp3" => new Mp3FileReaderBase(filePath, mp3Format =>
                new Mp3FrameDecompressor(mp3Format)),
            ".wav" => new WaveFileReader(filePath),
            ".aif" or ".aiff" => new AiffFileReader(filePath),
            ".m4a" or ".mp4" or ".aac" or ".flac" => TryCreateMediaFoundationReader(filePath),
            _ => throw new NotSupportedException($"Audio format not supported: {extension}")
        };

        try
        {
            // The content type comes from the extension alone, not from the file's contents.
            var contentType = extension switch
            {
                ".wav" => "audio/wav",
                ".mp3" => "audio/mpeg",
                ".flac" => "audio/flac",
                ".ogg" => "audio/ogg",
                ".aif" or ".aiff" => "audio/aiff",
                ".m4a" or ".mp4" => "audio/mp4",
                ".aac" => "audio/aac",
                _ => "audio/unknown"
            };

            return new AudioMetadata(
                Duration: sourceStream.TotalTime,
                SampleRate: sourceStream.WaveFormat.SampleRate,
                Channels: sourceStream.WaveFormat.Channels,
                BitDepth: sourceStream.WaveFormat.BitsPerSample,
                ContentType: contentType
            );
        }
        finally
        {
            // Runs on success too; only the returned values leave the method.
            sourceStream?.Dispose();
        }
    }

    /// <summary>
    /// Same checks as CreateMediaFoundationReader, but with messages worded for metadata reading.
    /// </summary>
    private static WaveStream TryCreateMediaFoundationReader(string filePath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new NotSupportedException(
                $"Cannot read {Path.GetExtension(filePath)} file on this platform. " +
                $"FLAC, M4A, and AAC metadata reading requires Windows MediaFoundation.");
        }

        try
        {
            return new MediaFoundationReader(filePath);
        }
        catch (Exception ex)
        {
            throw new NotSupportedException(
                $"Cannot read {Path.GetExtension(filePath)} file. " +
                $"MediaFoundation not available. Error: {ex.Message}",
                ex);
        }
    }
}

/// <summary>
/// Values are copied out of a reader that is disposed before the record is returned.
/// </summary>
public record AudioMetadata(
    TimeSpan Duration,
    int SampleRate,
    int Channels,
    int BitDepth,
    string ContentType
);
