using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Capture;
using TelreLia.Io.Media.Senders;

namespace TelreLia.Tests.Media;

public sealed class InteractiveCaptureTests
{
    private static readonly ILogger Log = NullLogger.Instance;
    private static ChromiumBinaryProvider Chromium() => new(Path.GetTempPath(), Log);

    [Fact]
    public async Task CaptureService_DeliversFramesOfTheServedPage()
    {
        await using var page = new MediaTestPage("rgb(0,128,255)");
        await using var capture = new InteractiveDisplayCaptureService(Chromium(), Log, diagnostics: false);
        var first = new TaskCompletionSource<CapturedFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.FrameCaptured += f => first.TrySetResult(f);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await capture.StartAsync(page.Url, 320, 180, 160, 90, 30, cts.Token);
        var frame = await first.Task.WaitAsync(cts.Token);

        Assert.True(capture.IsRunning);
        Assert.Equal(160, frame.Width);
        Assert.Equal(90, frame.Height);
        Assert.Equal(160 * 90 * 4, frame.Bgra.Length);
        var o = (45 * 160 + 80) * 4;
        Assert.InRange(frame.Bgra[o], 245, 255);     // B
        Assert.InRange(frame.Bgra[o + 1], 118, 138); // G
        Assert.InRange(frame.Bgra[o + 2], 0, 10);    // R
        Assert.True(capture.FramesCaptured >= 1);
    }

    [Fact]
    public async Task CaptureService_StartFailsWhenThePageCannotLoad()
    {
        await using var capture = new InteractiveDisplayCaptureService(Chromium(), Log, diagnostics: false);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            capture.StartAsync($"http://127.0.0.1:{MediaTestPage.FreePort()}/", 320, 180, 320, 180, 30, cts.Token));
        Assert.Contains("ERR_CONNECTION_REFUSED", ex.Message);
        Assert.False(capture.IsRunning);
    }

    [Fact]
    public async Task MediaOutEndpoint_PublishesTheSurfaceThroughItsSender()
    {
        await using var page = new MediaTestPage("rgb(255,0,0)");
        var sender = new RecordingSender();
        var resolver = new FixedResolver(new InteractiveCaptureTarget("show 1", "main", "k3y", true, ["main", "side"]));
        await using var endpoint = new TestOutEndpoint(page.Port, resolver, sender);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await endpoint.OpenAsync(cts.Token);
        var frame = await sender.First.Task.WaitAsync(cts.Token);

        Assert.True(endpoint.IsOpen);
        Assert.True(sender.Opened);
        Assert.Equal((128, 72), (frame.Width, frame.Height));
        Assert.InRange(frame.Bgra[(36 * 128 + 64) * 4 + 2], 245, 255);
        Assert.Contains("/ia/show%201/display/side?k=k3y", page.Requests);
        var health = await endpoint.CheckHealthAsync(cts.Token);
        Assert.Equal(EndpointHealthState.Healthy, health.State);
        Assert.Contains("via TEST", health.Message);

        await endpoint.CloseAsync(cts.Token);
        Assert.True(sender.Disposed);
        Assert.Equal(EndpointHealthState.Offline, endpoint.Health.State);
    }

    [Fact]
    public async Task MediaOutEndpoint_RejectsUnknownSystemsAndUndeclaredSurfaces()
    {
        var sender = new RecordingSender();
        await using var unknown = new TestOutEndpoint(8080, new FixedResolver(null), sender);
        await Assert.ThrowsAsync<InvalidOperationException>(() => unknown.OpenAsync());
        Assert.Equal(EndpointHealthState.Degraded, unknown.Health.State);
        Assert.Contains("not found", unknown.Health.Message);

        var target = new InteractiveCaptureTarget("show 1", "main", "", false, ["main"]);
        await using var undeclared = new TestOutEndpoint(8080, new FixedResolver(target), sender);
        await Assert.ThrowsAsync<InvalidOperationException>(() => undeclared.OpenAsync());
        Assert.Equal(EndpointHealthState.Degraded, undeclared.Health.State);
        Assert.Contains("'side' not declared", undeclared.Health.Message);
        Assert.False(sender.Opened);
    }

    [Fact]
    public async Task NdiOutEndpoint_ReportsTheMissingNdiRuntimeInItsHealth()
    {
        var dataDir = Directory.CreateTempSubdirectory("media-ndi-").FullName;
        try
        {
            var target = new InteractiveCaptureTarget("show", "main", "", false, []);
            await using var endpoint = new InteractiveNdiOutEndpoint(
                "Stage", "show", "", "", 320, 180, 320, 180, 30, 8080, false,
                new FixedResolver(target), new ChromiumBinaryProvider(dataDir, Log),
                new NdiBinaryProvider(dataDir, Log), Log);

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => endpoint.OpenAsync());

            Assert.Contains("NDI runtime not found", ex.Message);
            Assert.False(endpoint.IsOpen);
            Assert.Equal(EndpointHealthState.Failed, endpoint.Health.State);
            Assert.Contains("NDI runtime not found", endpoint.Health.Message);
            Assert.Equal("Stage", endpoint.SourceName);
        }
        finally
        {
            Directory.Delete(dataDir, true);
        }
    }

    private sealed class FixedResolver(InteractiveCaptureTarget? target) : IInteractiveCaptureTargetResolver
    {
        public Task<InteractiveCaptureTarget?> ResolveAsync(string systemId, CancellationToken ct = default) =>
            Task.FromResult(target);
    }

    private sealed class RecordingSender : IVideoFrameSender
    {
        public TaskCompletionSource<CapturedFrame> First { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Opened { get; private set; }
        public bool Disposed { get; private set; }
        public string ProtocolName => "TEST";

        public Task OpenAsync(CancellationToken ct = default)
        {
            Opened = true;
            return Task.CompletedTask;
        }

        public void SendFrame(CapturedFrame frame) => First.TrySetResult(frame);

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class TestOutEndpoint(int httpPort, IInteractiveCaptureTargetResolver resolver, IVideoFrameSender sender)
        : InteractiveMediaOutEndpoint("Test out", "test-out", "show 1", "side", "", 256, 144, 128, 72, 30, httpPort, false,
            resolver, new ChromiumBinaryProvider(Path.GetTempPath(), NullLogger.Instance), () => sender, NullLogger.Instance);
}
