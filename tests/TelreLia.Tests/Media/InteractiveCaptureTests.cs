/*
 * Checks two failure paths of interactive display capture: the capture service must throw and stay
 * stopped when its page cannot load, and the NDI output endpoint must fail to open and report that
 * failure in its health. Both use real Chromium and NDI binary providers rooted in a temp folder.
 * FixedResolver hands the endpoint one fixed target, so no lookup of a real system is involved.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Capture;
using TelreLia.Io.Media.Senders;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Media;

public sealed class InteractiveCaptureTests
{
    private static readonly ILogger Log = NullLogger.Instance;
    /// <summary>
    /// Each call builds a provider rooted in the shared temp directory.
    /// </summary>
    private static ChromiumBinaryProvider Chromium() => new(Path.GetTempPath(), Log);

    [Fact]
    public async Task CaptureService_StartFailsWhenThePageCannotLoad()
    {
        await using var capture = new InteractiveDisplayCaptureService(Chromium(), Log, diagnostics: false);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            capture.StartAsync($"http://127.0.0.1:{TestServer.FreeTcpPort()}/", 320, 180, 320, 180, 30, cts.Token));
        Assert.Contains("ERR_CONNECTION_REFUSED", ex.Message);
        Assert.False(capture.IsRunning);
    }

    [Fact]
    public async Task NdiOutEndpoint_ReportsTheMissingNdiRuntimeInItsHealth()
    {
        // A fresh data folder for the Chromium and NDI providers, deleted in the finally block.
        var dataDir = Directory.CreateTempSubdirectory("media-ndi-").FullName;
        try
        {
            var target = new InteractiveCaptureTarget("show", "main", "", false, []);
            await using var endpoint = new InteractiveNdiOutEndpoint(
                "Stage", "show", "", "", 320, 180, 320, 180, 30, 8080, false,
                new FixedResolver(target), new ChromiumBinaryProvider(dataDir, Log),
                new NdiBinaryProvider(dataDir, Log), Log);

            // OpenAsync must throw and also leave the reason in Health, so code that only polls
            // health still sees why the endpoint is down.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => endpoint.OpenAsync());

            Assert.Contains("NDI runtime not found", ex.Message);
            Assert.False(endpoint.IsOpen);
            Assert.Equal(EndpointHealthState.Failed, endpoint.Health.State);
            Assert.Contains("NDI runtime not found", endpoint.Health.Message);
            // SourceName keeps the configured name even after a failed open.
            Assert.Equal("Stage", endpoint.SourceName);
        }
        finally
        {
            Directory.Delete(dataDir, true);
        }
    }

    /// <summary>
    /// Returns the same target, or null, for any system id.
    /// </summary>
    private sealed class FixedResolver(InteractiveCaptureTarget? target) : IInteractiveCaptureTargetResolver
    {
        public Task<InteractiveCaptureTarget?> ResolveAsync(string systemId, CancellationToken ct = default) =>
            Task.FromResult(target);
    }
}
