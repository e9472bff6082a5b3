namespace TelreLia.Tests.Timecode;

using System.Runtime.InteropServices;
using TelreLia.Core.Timecode;
using TelreLia.Io.Timecode;

/// <summary>
/// Checks the LTC code against libltc (Debian package libltc11), a standard SMPTE 12M reader and
/// writer.
/// </summary>
public class LtcStandardTests
{
    [Theory]
    [InlineData(30, false, 27)]
    [InlineData(30, true, 27)]
    [InlineData(25, false, 59)]
    public void EncodedFrame_HasSmpteFieldsSyncWordAndPolarityBit(int fps, bool dropFrame, int polarityBit)
    {
        var rate = dropFrame ? FrameRate.Fps29_97DropFrame : fps == 25 ? FrameRate.Fps25 : FrameRate.Fps30;
        var timecode = new Timecode(23, 45, 56, fps == 25 ? 17 : 27);
        var encoder = new LtcEncoder();
        // Frames before the one checked let the reader lock onto the bit rate; the frame after it
        // gives the edge that ends its last bit.
        var samples = Enumerable.Range(0, 7)
            .SelectMany(i => encoder.EncodeFrame(timecode.AddFrames(i - 5, rate), rate))
            .ToArray();

        var frames = LibLtc.Decode(samples, 48000 / fps);

        var bits = frames[^1];
        int Field(int offset, int width) => Enumerable.Range(0, width).Sum(i => bits[offset + i] ? 1 << i : 0);
        Assert.Equal(timecode.Frames % 10, Field(0, 4));
        Assert.Equal(timecode.Frames / 10, Field(8, 2));
        Assert.Equal(dropFrame, bits[10]);
        Assert.False(bits[11]);
        Assert.Equal(6, Field(16, 4));
        Assert.Equal(5, Field(24, 3));
        Assert.Equal(5, Field(32, 4));
        Assert.Equal(4, Field(40, 3));
        Assert.Equal(3, Field(48, 4));
        Assert.Equal(2, Field(56, 2));
        // User bits and the unused flags stay clear.
        foreach (var user in new[] { 4, 12, 20, 28, 36, 44, 52, 60 })
            Assert.Equal(0, Field(user, 4));
        Assert.Equal("0011111111111101", string.Concat(bits.Skip(64).Select(b => b ? '1' : '0')));
        // The polarity bit makes the count of ones even; the other flag positions stay clear.
        Assert.Equal(0, bits.Count(b => b) % 2);
        Assert.All(new[] { 27, 43, 58, 59 }.Where(i => i != polarityBit), i => Assert.False(bits[i]));
    }

    [Theory]
    [InlineData(25.0, 1)]
    [InlineData(30.0, 0)]
    public void LtcDecoder_ReadsLtcFromAStandardEncoder(double fps, int tvStandard)
    {
        var samples = LibLtc.Encode(48000, fps, tvStandard, new Timecode(10, 59, 59, 20), 20);
        var decoded = new List<(Timecode Timecode, FrameRate FrameRate)>();
        var decoder = new LtcDecoder(48000);
        decoder.FrameDecoded += (_, e) => decoded.Add((e.Timecode, e.FrameRate));

        decoder.ProcessSamples(samples);

        var rate = fps == 25 ? FrameRate.Fps25 : FrameRate.Fps30;
        // The last frame's final bit has no closing edge, so a standard reader may leave it out.
        var expected = Enumerable.Range(0, 19).Select(i => new Timecode(10, 59, 59, 20).AddFrames(i, rate)).ToList();
        Assert.Equal(expected, decoded.Select(d => d.Timecode).Take(19).ToList());
        Assert.All(decoded, d => Assert.Equal(rate, d.FrameRate));
    }

    private static class LibLtc
    {
        private const string Library = "libltc.so.11";

        [DllImport(Library)]
        private static extern IntPtr ltc_decoder_create(int apv, int queueSize);

        [DllImport(Library)]
        private static extern void ltc_decoder_write_float(IntPtr decoder, float[] buffer, nuint size, long posinfo);

        [DllImport(Library)]
        private static extern int ltc_decoder_read(IntPtr decoder, byte[] frame);

        [DllImport(Library)]
        private static extern int ltc_decoder_free(IntPtr decoder);

        [DllImport(Library)]
        private static extern IntPtr ltc_encoder_create(double sampleRate, double fps, int standard, int flags);

        [DllImport(Library)]
        private static extern void ltc_encoder_set_timecode(IntPtr encoder, byte[] smpteTimecode);

        [DllImport(Library)]
        private static extern void ltc_encoder_encode_frame(IntPtr encoder);

        [DllImport(Library)]
        private static extern int ltc_encoder_get_buffer(IntPtr encoder, byte[] buffer);

        [DllImport(Library)]
        private static extern void ltc_encoder_inc_timecode(IntPtr encoder);

        [DllImport(Library)]
        private static extern void ltc_encoder_free(IntPtr encoder);

        /// <summary>
        /// <paramref name="count"/> frames of libltc's LTC from <paramref name="start"/>, as floats.
        /// </summary>
        public static float[] Encode(double sampleRate, double fps, int tvStandard, Timecode start, int count)
        {
            var encoder = ltc_encoder_create(sampleRate, fps, tvStandard, 0);
            try
            {
                // SMPTETimecode: a six-byte time zone, then years, months, days, hours, minutes,
                // seconds and frame, one byte each.
                var smpte = new byte[13];
                "+0000"u8.CopyTo(smpte);
                smpte[9] = (byte)start.Hours;
                smpte[10] = (byte)start.Minutes;
                smpte[11] = (byte)start.Seconds;
                smpte[12] = (byte)start.Frames;
                ltc_encoder_set_timecode(encoder, smpte);

                var samples = new List<float>();
                var buffer = new byte[(int)(sampleRate / fps) * 2];
                for (int i = 0; i < count; i++)
                {
                    ltc_encoder_encode_frame(encoder);
                    int length = ltc_encoder_get_buffer(encoder, buffer);
                    // libltc writes unsigned 8-bit samples centred on 128.
                    samples.AddRange(buffer.Take(length).Select(b => (b - 128) / 128f));
                    ltc_encoder_inc_timecode(encoder);
                }
                return samples.ToArray();
            }
            finally
            {
                ltc_encoder_free(encoder);
            }
        }

        /// <summary>
        /// Each decoded frame as its 80 bits in SMPTE order (libltc keeps bit n in byte n/8, bit
        /// n%8 of its frame record).
        /// </summary>
        public static List<bool[]> Decode(float[] samples, int samplesPerFrame)
        {
            var decoder = ltc_decoder_create(samplesPerFrame, 32);
            try
            {
                ltc_decoder_write_float(decoder, samples, (nuint)samples.Length, 0);
                var frames = new List<bool[]>();
                // Room for libltc's extended frame record, which follows the 10 frame bytes.
                var record = new byte[1024];
                while (ltc_decoder_read(decoder, record) == 1)
                    frames.Add(Enumerable.Range(0, 80).Select(n => (record[n / 8] >> (n % 8) & 1) == 1).ToArray());
                return frames;
            }
            finally
            {
                ltc_decoder_free(decoder);
            }
        }
    }
}
