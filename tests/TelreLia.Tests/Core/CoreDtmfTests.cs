/*
 * Checks that DtmfEncoder and DtmfDetector agree with each other: symbol strings and text come
 * back in order at several sample rates, while noise and a lone tone raise no ToneDetected event
 * and an unknown symbol is refused.
 */
using TelreLia.Core.Audio.Signaling;

namespace TelreLia.Tests.Core;

public class CoreDtmfTests
{
    [Theory]
    [InlineData(8000)]
    [InlineData(48000)]
    public void Encoded_symbols_are_detected_in_order(int sampleRate)
    {
        var audio = new DtmfEncoder(sampleRate).EncodeSymbols("159*0#AD");
        var detector = new DtmfDetector(sampleRate);
        var heard = new List<DtmfDetection>();
        detector.ToneDetected += heard.Add;
        detector.Feed(audio);

        // Detection order must match encoding order, including the letters A and D and the star
        // and hash keys.
        Assert.Equal("159*0#AD", new string(heard.Select(d => d.Symbol).ToArray()));
        // Tones start every 160 ms after a 60 ms lead-in; detection is block-aligned.
        Assert.InRange(heard[1].Offset.TotalMilliseconds, 220 - 30, 220 + 30);
        Assert.InRange(heard[0].LevelDb, -9, -4);
    }

    [Fact]
    public void Text_round_trips_through_tones()
    {
        // Text is first turned into symbols by the encoder; the non-ASCII character checks that
        // multibyte text survives the round trip.
        var audio = new DtmfEncoder(16000).EncodeText("Go ✓");
        var detector = new DtmfDetector(16000);
        var symbols = "";
        detector.ToneDetected += d => symbols += d.Symbol;
        // The detector also takes 16-bit PCM from ToPcm16, not only float samples.
        detector.Feed(DtmfEncoder.ToPcm16(audio));

        Assert.True(DtmfDataCodec.TrySymbolsToText(symbols, out var text));
        Assert.Equal("Go ✓", text);
    }

    [Fact]
    public void Noise_and_single_tones_are_not_reported()
    {
        var rate = 8000;
        var random = new Random(5);
        // The fixed seed of 5 makes the noise identical on every run.
        var noise = Enumerable.Range(0, rate).Select(_ => (float)(random.NextDouble() - 0.5)).ToArray();
        // A pure sine at one frequency with no second tone beside it, so it is not a valid symbol.
        var single = Enumerable.Range(0, rate).Select(i => (float)(0.4 * Math.Sin(2 * Math.PI * 770 * i / rate))).ToArray();
        var detector = new DtmfDetector(rate);
        var count = 0;
        detector.ToneDetected += _ => count++;
        detector.Feed(noise);
        detector.Feed(single);
        Assert.Equal(0, count);
        // A character outside the DTMF symbol set makes the encoder throw an ArgumentException.
        Assert.Throws<ArgumentException>(() => new DtmfEncoder(rate).EncodeSymbols("1x"));
    }
}
