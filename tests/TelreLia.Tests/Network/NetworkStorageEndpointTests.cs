using TelreLia.Core.Endpoints;
using TelreLia.Core.Storage;
using TelreLia.Io.Network;
using TelreLia.Io.Storage;
using TelreLia.Tests.Io;

namespace TelreLia.Tests.Network;

[Collection(SambaShareCollection.Name)]
public sealed class NetworkStorageEndpointTests : IDisposable
{
    private readonly SambaShare _samba;
    private readonly string _systemRoot = Directory.CreateTempSubdirectory("telrelia-netstore-").FullName;

    public NetworkStorageEndpointTests(SambaShare samba) => _samba = samba;

    public void Dispose() => Directory.Delete(_systemRoot, recursive: true);

    [Fact]
    public async Task Endpoint_mounts_the_share_registers_its_root_and_refreshes_on_health_checks()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var folder = "store-" + Guid.NewGuid().ToString("N")[..8];
        _samba.WriteFile($"{folder}/walk-in.txt", "walk-in");
        var registry = new NetworkStorageRegistry();
        var mounts = new SmbMountService(new SystemDataDirectory(_systemRoot));
        await using var endpoint = new NetworkStorageEndpoint(
            "NAS", "127.0.0.1", $"/{SambaShare.ShareName}/", $"\\{folder}\\", _samba.Username, _samba.Password,
            mounts, registry);

        await endpoint.OpenAsync(cts.Token);

        Assert.True(endpoint.IsOpen);
        var info = registry.TryGet(endpoint.Id);
        Assert.NotNull(info);
        Assert.Equal(endpoint.LocalRoot, info.LocalRoot);
        Assert.Equal(folder, info.Share!.Path);
        Assert.Equal("walk-in", File.ReadAllText(Path.Combine(info.LocalRoot, "walk-in.txt")));

        _samba.WriteFile($"{folder}/finale.txt", "finale");
        var health = await endpoint.CheckHealthAsync(cts.Token);
        Assert.Equal(EndpointHealthState.Healthy, health.State);
        Assert.True(File.Exists(Path.Combine(info.LocalRoot, "finale.txt")));

        await endpoint.CloseAsync(cts.Token);
        Assert.Null(registry.TryGet(endpoint.Id));
    }

    [Fact]
    public async Task A_missing_share_fails_the_open_and_registers_nothing()
    {
        var registry = new NetworkStorageRegistry();
        var mounts = new SmbMountService(new SystemDataDirectory(_systemRoot));
        await using var endpoint = new NetworkStorageEndpoint(
            "NAS", "127.0.0.1", "no-such-share", "", _samba.Username, _samba.Password, mounts, registry);

        await Assert.ThrowsAsync<InvalidOperationException>(() => endpoint.OpenAsync());

        Assert.False(endpoint.IsOpen);
        Assert.Equal(EndpointHealthState.Failed, endpoint.Health.State);
        Assert.Empty(registry.List());
    }
}
