/*
 * Runs FfmpegRawIngest against a real ffmpeg binary: once on a generated source, checking the
 * first video and audio frames raised through its events, and once on a missing file, checking the
 * fault message. The last test checks only the argument string BuildArguments produces for
 * different URL schemes and options. Each ingest test bounds its waits with a 20-second token, and
 * the events complete TaskCompletionSources created with RunContinuationsAsynchronously, so the
 * awaiting test code never resumes on the thread that raised the event.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Media.Ingest;

namespace TelreLia.Tests.Media;

public sealed class FfmpegIngestTests
{
    /// <summary>
    /// A null from ResolvePath means no binary was found; the test then fails with the provider's
    /// own explanation.
    /// </summary>
    private static string Ffmpeg() =>
        new FfmpegBinaryProvider(Path.GetTempPath(), NullLogger.Instance).ResolvePath()
        ?? throw new InvalidOperationException(FfmpegBinaryProvider.MissingMessage());

    [Fact]
    public async Task Ingest_ReceivesBgraVideoAndS16leAudioFromATestSource()
    {
        // A lavfi graph with labelled outputs: out0 is the video (red, 320x180 at 25 fps) and out1
        // the audio (a 440 Hz sine at 48 kHz).
        var source = "color=c=red:s=320x180:r=25[out0];sine=frequency=440:sample_rate=48000[out1]";
        // The extra input arguments read the generated graph at real-time speed through ffmpeg's
        // lavfi input format.
        await using var ingest = new FfmpegRawIngest(Ffmpeg(), source, NullLogger.Instance, 320, 180, extraInputArgs: "-re -f lavfi");
        var video = new TaskCompletionSource<IngestVideoFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        var audio = new TaskCompletionSource<IngestAudioFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first frame of each kind; later frames leave the completed
        // tasks unchanged.
        ingest.VideoReceived += f => video.TrySetResult(f);
        ingest.AudioReceived += f => audio.TrySetResult(f);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await ingest.StartAsync(cts.Token);
        var v = await video.Task.WaitAsync(cts.Token);
        var a = await audio.Task.WaitAsync(cts.Token);

        // BGRA uses 4 bytes per pixel, so 320 x 180 x 4 = 230,400 bytes.
        Assert.Equal((320, 180, 320 * 180 * 4), (v.Width, v.Height, v.Bgra.Length));
        // In BGRA order pure red is a near-zero blue and green byte, a near-full red byte and
        // opaque alpha; the margins allow for rounding in color conversion.
        Assert.True(v.Bgra[0] < 8 && v.Bgra[1] < 8 && v.Bgra[2] > 245 && v.Bgra[3] == 255, "the source is red");
        // 480 mono samples at 48 kHz make a 10 ms frame, and 2 bytes per sample make 960 bytes.
        Assert.Equal((48000, 1, 480, 960), (a.SampleRate, a.Channels, a.SampleCount, a.Pcm16.Length));
        // Reads each 16-bit sample from its two-byte offset in the PCM buffer.
        var samples = Enumerable.Range(0, 480).Select(i => BitConverter.ToInt16(a.Pcm16, i * 2)).ToArray();
        // 10 ms holds 4.4 periods of a 440 Hz tone, so the frame must contain both strongly
        // positive and strongly negative samples.
        Assert.True(samples.Max() > 1000 && samples.Min() < -1000, "a 440 Hz sine swings both ways in 10 ms");
    }

    [Fact]
    public async Task Ingest_ReportsFfmpegsErrorWhenTheSourceCannotOpen()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        await using var ingest = new FfmpegRawIngest(Ffmpeg(), missing, NullLogger.Instance);
        var fault = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        ingest.Faulted += m => fault.TrySetResult(m);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // waitForVideo: false lets StartAsync return without a frame, since a missing file never
        // yields one; the error arrives through Faulted instead.
        await ingest.StartAsync(cts.Token, waitForVideo: false);
        var message = await fault.Task.WaitAsync(cts.Token);
        await ingest.WaitForExitAsync(cts.Token);

        Assert.Contains("No such file", message);
        Assert.Contains("No such file", ingest.LastErrorSummary());
    }

    [Fact]
    public void BuildArguments_ChoosesTransportOptionsByUrl()
    {
        // The two numbers are the local TCP ports that ffmpeg's video and audio outputs connect
        // to.
        var rtsp = FfmpegRawIngest.BuildArguments("rtsp://cam/stream", 1, 2);
        Assert.Contains("-rtsp_transport tcp", rtsp);
        Assert.DoesNotContain("-tls_verify", rtsp);
        Assert.Contains("tcp://127.0.0.1:1", rtsp);
        Assert.Contains("-f s16le -ac 1 -ar 48000 tcp://127.0.0.1:2", rtsp);

        var rtsps = FfmpegRawIngest.BuildArguments("rtsps://cam/stream", 1, 2);
        // An rtsps URL also turns off TLS certificate verification.
        Assert.Contains("-tls_verify 0", rtsps);

        var listen = FfmpegRawIngest.BuildArguments("rtsp://127.0.0.1:8554/in", 1, 2, extraInputArgs: "-rtsp_flags listen");
        // With the listen flag in the extra input arguments, no RTSP transport option is added.
        Assert.DoesNotContain("-rtsp_transport", listen);

        var rtmp = FfmpegRawIngest.BuildArguments("rtmp://host/app/key", 1, 2, includeAudio: false);
        Assert.DoesNotContain("-rtsp_transport", rtmp);
        // A non-RTSP URL gets no RTSP transport option, and includeAudio: false drops the s16le
        // audio output.
        Assert.DoesNotContain("s16le", rtmp);
    }
}
