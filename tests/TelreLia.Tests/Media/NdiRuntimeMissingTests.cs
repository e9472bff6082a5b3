using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;

namespace TelreLia.Tests.Media;

/// <summary>No NDI®, OMT or companion runtime is installed here: each part must say so cleanly.</summary>
public sealed class NdiRuntimeMissingTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("media-rt-").FullName;

    public void Dispose() => Directory.Delete(_dataDir, true);

    [Fact]
    public void BinaryProvider_FindsNoRuntimeAndLoadReportsIt()
    {
        var ndi = new NdiBinaryProvider(_dataDir, NullLogger.Instance);

        Assert.Null(ndi.ResolveLibraryPath());
        Assert.False(ndi.TryLoad(out var library, out var table, out var error));
        Assert.Equal((nint.Zero, nint.Zero), (library, table));
        Assert.Equal(NdiBinaryProvider.MissingMessage(), error);
    }

    [Fact]
    public async Task DiscoveryAndReceiver_ReportTheMissingRuntimeWithoutCrashing()
    {
        var ndi = new NdiBinaryProvider(_dataDir, NullLogger.Instance);
        using var discovery = new NdiDiscovery(ndi, NullLogger.Instance);

        Assert.Empty(discovery.ListSources(TimeSpan.FromSeconds(5)));
        Assert.StartsWith("NDI runtime not found", discovery.UnavailableReason);
        Assert.False(discovery.IsAvailable);

        await using var receiver = new NdiFrameReceiver(ndi, discovery, "STUDIO (Cam 1)", NullLogger.Instance);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => receiver.StartAsync());
        Assert.StartsWith("NDI runtime not found", ex.Message);
        Assert.Equal(0, receiver.SnapshotStats().VideoCaptures);
    }

    [Fact]
    public async Task OmtSender_OpenFailsWithTheMissingRuntime()
    {
        await using var sender = new OmtVideoSender(new OmtBinaryProvider(_dataDir, NullLogger.Instance), "Stage", 320, 180, 30, NullLogger.Instance);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => sender.OpenAsync());
        Assert.Equal(OmtBinaryProvider.MissingMessage(), ex.Message);
        Assert.Throws<InvalidOperationException>(() =>
            sender.SendFrame(new CapturedFrame { Bgra = new byte[4], Width = 1, Height = 1 }));
    }

    [Fact]
    public void WebOutLauncher_ReportsTheCompanionMissing()
    {
        var webOut = new WebOutBinaryProvider(_dataDir, NullLogger.Instance);
        Assert.Null(webOut.ResolveExisting());
        Assert.Equal(webOut.MissingMessage(), webOut.TryLaunch("http://127.0.0.1:1/ia/x/display/main", "Stage"));
    }
}
