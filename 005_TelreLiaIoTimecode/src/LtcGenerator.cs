namespace TelreLia.Io.Timecode;

using TelreLia.Core.Timecode;

/// <summary>
/// Generates LTC audio files.
/// </summary>
public class LtcGenerator
{
    private readonly int _sampleRate;
    private readonly int _bitDepth;
    private readonly LtcEncoder _encoder;

    public LtcGenerator(int sampleRate = 48000, int bitDepth = 16)
    {
        _sampleRate = sampleRate;
        _bitDepth = bitDepth;
        _encoder = new LtcEncoder(sampleRate, 0.8f);
    }

    /// <summary>
    /// Generate an LTC audio file.
    /// </summary>
    /// <param name="start">Start timecode.</param>
    /// <param name="end">End timecode.</param>
    /// <param name="frameRate">Frame rate.</param>
    /// <param name="outputPath">Output WAV file path.</param>
    /// <param name="progress">Optional progress reporting.</param>
    public void GenerateFile(
        Timecode start,
        Timecode end,
        FrameRate frameRate,
        string outputPath,
        IProgress<double>? progress = null)
    {
        long startFrame = start.ToFrameNumber(frameRate);
        long endFrame = end.ToFrameNumber(frameRate);
        // End is exclusive: start 00:00:00:00 to end 00:00:01:00 at 25 fps writes 25 frames.
        long totalFrames = endFrame - startFrame;

        if (totalFrames <= 0)
        {
            throw new ArgumentException("End timecode must be after start timecode");
        }

        using var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(fileStream);

        // WAV header
        int bytesPerSample = _bitDepth / 8;
        // This size is only an estimate for the first header; the real size is patched in
        // afterwards.
        int samplesPerFrame = (int)Math.Ceiling(_sampleRate / frameRate.Fps);
        long totalDataSize = totalFrames * samplesPerFrame * bytesPerSample;

        // The header is written with the estimated size first and rewritten at the end, because
        // the encoder's output length per frame can vary.
        WriteWavHeader(writer, totalDataSize);

        // Remember where the audio data starts
        long dataStart = fileStream.Position;

        // Generate timecodes and encode
        long framesWritten = 0;
        Timecode currentTc = start;

        for (long frame = 0; frame < totalFrames; frame++)
        {
            // A single encoder is reused, so polarity carries over from each frame into the next.
            var samples = _encoder.EncodeFrame(currentTc, frameRate);

            // Convert float samples to bit depth and write
            foreach (float sample in samples)
            {
                WriteSample(writer, sample);
            }

            currentTc = currentTc.AddFrame(frameRate);
            framesWritten++;

            if (framesWritten % 100 == 0)
            {
                progress?.Report((double)framesWritten / totalFrames);
            }
        }

        // Update WAV header with actual data size
        long actualDataSize = fileStream.Position - dataStart;
        // Seeks back to RIFF size at offset 4 and data size at offset 40; this requires the fixed
        // 44-byte header written by WriteWavHeader.
        UpdateWavHeader(writer, actualDataSize);

        progress?.Report(1.0);
    }

    private void WriteWavHeader(BinaryWriter writer, long dataSize)
    {
        // RIFF header
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The 36 covers the bytes after the RIFF size field and before the data: 4 for WAVE, 24
        // for the fmt chunk, and 8 for the data header.
        writer.Write((int)(dataSize + 36));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));

        // fmt chunk
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16); // Chunk size
        writer.Write((short)1); // Audio format (PCM)
        writer.Write((short)1); // Channels
        writer.Write(_sampleRate);
        writer.Write(_sampleRate * (_bitDepth / 8)); // Byte rate
        writer.Write((short)(_bitDepth / 8)); // Block align
        writer.Write((short)_bitDepth);

        // data chunk
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        // Sizes are stored as 32-bit values, so data beyond about 2 GiB cannot be represented.
        writer.Write((int)dataSize);
    }

    private void UpdateWavHeader(BinaryWriter writer, long actualDataSize)
    {
        writer.BaseStream.Seek(4, SeekOrigin.Begin);
        writer.Write((int)(actualDataSize + 36));
        writer.BaseStream.Seek(40, SeekOrigin.Begin);
        writer.Write((int)actualDataSize);
    }

    private void WriteSample(BinaryWriter writer, float sample)
    {
        // Clamp sample to -1 to 1
        sample = Math.Clamp(sample, -1.0f, 1.0f);

        // Bit depths other than 16, 24 and 32 write nothing, leaving the header's sizes out of
        // step with the samples.
        switch (_bitDepth)
        {
            case 16:
                writer.Write((short)(sample * short.MaxValue));
                break;
            case 24:
                // 24-bit is stored as 3 bytes
                int intSample = (int)(sample * 8388607);
                writer.Write((byte)(intSample & 0xFF));
                writer.Write((byte)((intSample >> 8) & 0xFF));
                writer.Write((byte)((intSample >> 16) & 0xFF));
                break;
            case 32:
                writer.Write((int)(sample * int.MaxValue));
                break;
        }
    }
}
