/*
 * Extracts LTC timecodes from audio, either from a WAV file or from a float array already in
 * memory. ReadFile parses the RIFF header, then feeds the first channel's samples one at a time
 * into a new LtcDecoder built for the file's sample rate, stamping each decoded frame with the
 * time in seconds at which it was reported. ReadSamples does the same for an in-memory buffer,
 * without timestamps. The frames from the most recent ReadFile stay available through
 * DecodedFrames until the next call.
 */
namespace TelreLia.Io.Timecode;

using TelreLia.Core.Timecode;

/// <summary>
/// Reads LTC (Linear Timecode) from audio samples.
/// </summary>
public class LtcReader
{
    private readonly LtcDecoder _decoder;
    /// <summary>
    /// Holds only the frames of the most recent ReadFile; ReadSamples leaves it untouched.
    /// </summary>
    private readonly List<(Timecode timecode, FrameRate frameRate, double timeSeconds)> _decodedFrames = new();

    public LtcReader()
    {
        _decoder = new LtcDecoder(sampleRate: 48000);
        _decoder.FrameDecoded += OnFrameDecoded;
    }

    /// <summary>
    /// Decoded frames.
    /// </summary>
    public IReadOnlyList<(Timecode timecode, FrameRate frameRate, double timeSeconds)> DecodedFrames => _decodedFrames;

    /// <summary>
    /// Process a WAV file and extract LTC timecodes.
    /// </summary>
    /// <param name="filePath">Path to the WAV file.</param>
    /// <returns>List of decoded timecodes with their timestamps.</returns>
    public List<(Timecode timecode, FrameRate frameRate, double timeSeconds)> ReadFile(string filePath)
    {
        // Cleared before the file is opened, so a read that fails leaves DecodedFrames empty.
        _decodedFrames.Clear();
        _decoder.Reset();

        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        using var reader = new BinaryReader(fileStream);

        // A null header, whether from a missing tag, a missing chunk or a truncated file, becomes
        // an InvalidDataException.
        var header = ReadWavHeader(reader);
        if (header == null)
        {
            throw new InvalidDataException("Invalid WAV file format");
        }

        // A fresh decoder for each call, at the file's own rate, so nothing decoded from an
        // earlier file carries over.
        var decoder = new LtcDecoder(sampleRate: header.SampleRate);
        var decodedList = new List<(Timecode timecode, FrameRate frameRate, double timeSeconds)>();
        long samplesProcessed = 0;

        decoder.FrameDecoded += (sender, args) =>
        {
            // The lambda captures samplesProcessed, so the timestamp is the sample count at the
            // moment the event fires divided by the rate: after 96000 samples of a 48000 Hz file,
            // a frame is stamped 2.0 s.
            double timeSeconds = (double)samplesProcessed / header.SampleRate;
            decodedList.Add((args.Timecode, args.FrameRate, timeSeconds));
        };

        // Read audio samples
        int bytesPerSample = header.BitsPerSample / 8;
        byte[] buffer = new byte[bytesPerSample];

        // Samples are decoded one at a time from the first channel only; 32-bit IEEE float
        // (AudioFormat 3) is read as float, every other sample is treated as PCM.
        while (fileStream.Position < fileStream.Length)
        {
            // A short read means a trailing partial sample, which is dropped.
            if (reader.Read(buffer, 0, bytesPerSample) < bytesPerSample)
                break;

            float sample = header.AudioFormat == 3 && header.BitsPerSample == 32
                ? BitConverter.ToSingle(buffer, 0)
                : ConvertToFloat(buffer, header.BitsPerSample);
            decoder.ProcessSamples(new float[] { sample });
            samplesProcessed++;

            // Position jumps over the remaining channels of this sample frame: with 2 channels of
            // 16 bits, 2 bytes are skipped after each sample read.
            if (header.Channels > 1)
            {
                // Skip other channels
                fileStream.Position += bytesPerSample * (header.Channels - 1);
            }
        }

        // Results go into both the returned list and DecodedFrames.
        _decodedFrames.AddRange(decodedList);
        return decodedList;
    }

    /// <summary>
    /// Process audio samples directly.
    /// </summary>
    public List<(Timecode timecode, FrameRate frameRate)> ReadSamples(float[] samples, int sampleRate)
    {
        // Uses a separate decoder and list for each call and returns what the decoder reported
        // while processing this one buffer.
        var decoder = new LtcDecoder(sampleRate);
        var results = new List<(Timecode timecode, FrameRate frameRate)>();

        decoder.FrameDecoded += (sender, args) =>
        {
            results.Add((args.Timecode, args.FrameRate));
        };

        decoder.ProcessSamples(samples);
        return results;
    }

    private void OnFrameDecoded(object? sender, LtcDecodeEventArgs e)
    {
    }

    private static WavHeader? ReadWavHeader(BinaryReader reader)
    {
        try
        {
            // RIFF header
            var riff = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (riff != "RIFF") return null;

            reader.ReadInt32(); // File size
            var wave = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (wave != "WAVE") return null;

            // Find fmt chunk
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                // Chunks are walked by their size fields. A data chunk is only looked for after
                // fmt, so one placed before fmt is skipped and the method returns null.
                var chunkId = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                var chunkSize = reader.ReadInt32();

                if (chunkId == "fmt ")
                {
                    var audioFormat = reader.ReadInt16();
                    var channels = reader.ReadInt16();
                    var sampleRate = reader.ReadInt32();
                    reader.ReadInt32(); // Byte rate
                    reader.ReadInt16(); // Block align
                    var bitsPerSample = reader.ReadInt16();

                    // Skip remaining fmt data
                    if (chunkSize > 16)
                        reader.ReadBytes(chunkSize - 16);

                    // Find data chunk
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        var dataId = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                        var dataSize = reader.ReadInt32();

                        if (dataId == "data")
                        {
                            return new WavHeader
                            {
                                AudioFormat = audioFormat,
                                Channels = channels,
                                SampleRate = sampleRate,
                                BitsPerSample = bitsPerSample,
                                DataSize = dataSize
                            };
                        }
                        else
                        {
                            reader.ReadBytes(dataSize);
                        }
                    }
                    return null;
                }
                else
                {
                    reader.ReadBytes(chunkSize);
                }
            }
        }
        catch
        {
            // Any read error, such as an EndOfStreamException from ReadInt32 on a truncated
            // header, yields null instead of propagating.
            return null;
        }

        return null;
    }

    private static float ConvertToFloat(byte[] bytes, int bitsPerSample)
    {
        // Maps each PCM width to the range -1 to 1: 8-bit samples are unsigned around 128, wider
        // ones are signed, and the 24-bit case sign-extends through the top byte, so bytes 00 00
        // 80 give -8388608, which is -1.0. Unsupported widths yield 0.
        return bitsPerSample switch
        {
            8 => (bytes[0] - 128) / 128f,
            16 => (BitConverter.ToInt16(bytes, 0)) / 32768f,
            24 => (bytes[0] | (bytes[1] << 8) | ((sbyte)bytes[2] << 16)) / 8388608f,
            32 => BitConverter.ToInt32(bytes, 0) / 2147483648f,
            _ => 0f
        };
    }

    /// <summary>
    /// Holds only the fmt fields that ReadFile needs, plus the data chunk's declared size.
    /// </summary>
    private class WavHeader
    {
        public short AudioFormat { get; init; }
        public short Channels { get; init; }
        public int SampleRate { get; init; }
        public short BitsPerSample { get; init; }
        public int DataSize { get; init; }
    }
}
