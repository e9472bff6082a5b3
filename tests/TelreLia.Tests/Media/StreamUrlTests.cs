using TelreLia.Io.Media.Ingest;

namespace TelreLia.Tests.Media;

public sealed class StreamUrlTests
{
    [Theory]
    [InlineData("rtsp://cam/1", true)]
    [InlineData("RTMPS://host/app", true)]
    [InlineData("srt://host:9000", true)]
    [InlineData("http://host/stream.m3u8", false)]
    [InlineData("file:///tmp/a.mp4", false)]
    [InlineData("", false)]
    public void IsSupported_AcceptsOnlyStreamingSchemes(string url, bool expected) =>
        Assert.Equal(expected, StreamUrl.IsSupported(url));

    [Fact]
    public void Redact_HidesPasswordsAndSecretParameters()
    {
        Assert.Equal("rtsp://admin:***@camera:554/live?channel=1",
            StreamUrl.Redact("rtsp://admin:s3cret@camera:554/live?channel=1"));
        Assert.Equal("srt://host:9000?mode=caller&passphrase=***&latency=200000",
            StreamUrl.Redact("srt://host:9000?mode=caller&passphrase=longsecret123&latency=200000"));
        Assert.Equal("rtmp://host/app/stream", StreamUrl.Redact("rtmp://host/app/stream"));
    }

    [Fact]
    public void BuildSrtIngestUrl_SetsModePassphraseAndLatencyInMicroseconds()
    {
        var url = StreamUrl.BuildSrtIngestUrl("srt://127.0.0.1:9000?mode=caller&pkt_size=1316", true, "abcdefghijk", 120);
        Assert.Equal("srt://127.0.0.1:9000?pkt_size=1316&mode=listener&passphrase=abcdefghijk&latency=120000", url);

        Assert.Equal("srt://host:9000?mode=caller", StreamUrl.BuildSrtIngestUrl("srt://host:9000", false, null, null));
    }
}
