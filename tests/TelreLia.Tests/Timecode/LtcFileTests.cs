/*
 * Round-trips linear timecode: LtcGenerator writes a WAV for a range, and LtcReader must read back
 * the same frames and rate. LtcEncoder's per-frame samples are also fed to ReadSamples reversed
 * and at several non-drop rates, where the reader has to recover the rate from the signal alone.
 */
namespace TelreLia.Tests.Timecode;

using TelreLia.Core.Timecode;
using TelreLia.Io.Timecode;

public class LtcFileTests
{
    /// <summary>
    /// Each start sits shortly before a rollover so the 40 frames cross it: 25 fps from 09:59:59:15
    /// reaches 10:00:00:00 after 10 frames, and 24 fps from 00:00:59:10 reaches 00:01:00:00 after
    /// 14.
    /// </summary>
    public static TheoryData<string, string> Rates => new()
    {
        { "24", "00:00:59:10" },
        { "25", "09:59:59:15" },
        // Crosses 00:01:00;00, whose first two labels drop-frame counting skips.
        { "29.97 DF", "00:00:59:20" },
        { "30", "12:59:59:20" },
    };

    [Theory]
    [MemberData(nameof(Rates))]
    public void GeneratedWav_ReadsBackTheSameTimecodes(string rateName, string startText)
    {
        var rate = RateNamed(rateName);
        var start = Timecode.Parse(startText);
        // The expected list runs from start through start plus 39, so the 40 frames read back stop
        // short of end.
        var end = start.AddFrames(40, rate);
        // A fresh GUID name keeps runs apart, and the finally deletes the file.
        var path = Path.Combine(Path.GetTempPath(), $"ltc-{Guid.NewGuid():N}.wav");
        try
        {
            new LtcGenerator().GenerateFile(start, end, rate, path);

            var decoded = new LtcReader().ReadFile(path);

            var expected = Enumerable.Range(0, 40).Select(i => start.AddFrames(i, rate)).ToList();
            Assert.Equal(expected, decoded.Select(d => d.timecode).ToList());
            Assert.All(decoded, d => Assert.Equal(rate, d.frameRate));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ReversedLtc_DecodesFramesInReverseOrder()
    {
        var encoder = new LtcEncoder();
        var start = new Timecode(1, 2, 3, 4);
        // Ten consecutive frames from 01:02:03:04, with the whole sample stream reversed as if
        // played backwards.
        var samples = Enumerable.Range(0, 10)
            .SelectMany(i => encoder.EncodeFrame(start.AddFrames(i, FrameRate.Fps25), FrameRate.Fps25))
            .Reverse()
            .ToArray();

        var decoded = new LtcReader().ReadSamples(samples, 48000);

        // The first frame played backwards ends without the edge that closes its last bit.
        var expected = Enumerable.Range(1, 9).Reverse().Select(i => start.AddFrames(i, FrameRate.Fps25)).ToList();
        Assert.Equal(expected, decoded.Select(d => d.timecode).ToList());
        Assert.All(decoded, d => Assert.Equal(FrameRate.Fps25, d.frameRate));
    }

    [Fact]
    public void NonDropRates_AreToldApartByTheFramePeriod()
    {
        var encoder = new LtcEncoder();
        // 23.976 counts frames as 24 does, and 29.97 as 30 does, so only the length of a frame in
        // samples separates each pair.
        foreach (var rate in new[] { FrameRate.Fps23_976, FrameRate.Fps24, FrameRate.Fps29_97, FrameRate.Fps30 })
        {
            var samples = Enumerable.Range(0, 5)
                .SelectMany(i => encoder.EncodeFrame(new Timecode(0, 0, 1, i), rate))
                .ToArray();

            var decoded = new LtcReader().ReadSamples(samples, 48000);

            // All five frames must decode, each with the rate it was encoded at.
            Assert.Equal(5, decoded.Count);
            Assert.All(decoded, d => Assert.Equal(rate, d.frameRate));
        }
    }

    /// <summary>
    /// Any name not listed, "30" included, maps to Fps30.
    /// </summary>
    private static FrameRate RateNamed(string name) => name switch
    {
        "24" => FrameRate.Fps24,
        "25" => FrameRate.Fps25,
        "29.97 DF" => FrameRate.Fps29_97DropFrame,
        _ => FrameRate.Fps30,
    };
}
