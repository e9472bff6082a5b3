using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;
using TelreLia.Plugins;

namespace TelreLia.Tests.Plugins;

public class PluginManagerTests
{
    private static byte[] Dimmer() => PluginTestPackages.Zip(PluginTestPackages.DimmerFiles());

    private static async Task<T> WithinAsync<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task InstalledPlugin_RunsActionSetsVariableAndItsEventReachesTheBus()
    {
        using var dir = new PluginTempDir();
        await using var host = new PluginTestHost(dir);
        var lifetime = new PluginTestLifetime();
        var hosted = new PluginsHostedService(host.Manager, host.Registry, lifetime, NullLogger<PluginsHostedService>.Instance);
        await hosted.StartAsync(default);
        lifetime.Start();

        var bus = new PluginEventBus(host.Registry);
        await bus.StartAsync(default);
        var pump = new PluginEventPump(e => bus.EmitAsync(e.Kind, e.Payload), capacity: 16);
        bus.InstanceEventEmitted += (_, e) => pump.TryEnqueue(e);
        var received = new TaskCompletionSource<PluginEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        bus.EventReceived += (_, e) => received.TrySetResult(e);

        // The hosted service registers the new plugin's provider on the change.
        await host.Manager.InstallAsync(new MemoryStream(Dimmer()));
        var endpoint = await host.CreateAsync(PluginTestPackages.DimmerId, "Dimmer 1",
            new Dictionary<string, object> { ["step"] = "2" });
        Assert.Equal(EndpointKind.Control, endpoint.Kind);
        Assert.Equal("1.0.0", endpoint.Config["pluginVersion"]);

        await endpoint.OpenAsync();
        Assert.Equal(EndpointHealthState.Healthy, endpoint.Health.State);
        var result = await endpoint.InvokeActionAsync("set_level", new Dictionary<string, object?> { ["value"] = 21 });

        Assert.True(result.Success, result.Error);
        Assert.Equal(42.0, Convert.ToDouble(result.Data));
        Assert.Equal(21.0, endpoint.Variables["level"]);
        Assert.Equal(21.0, new PluginVariableReader(host.Registry).GetVariable(endpoint.Id, "level"));
        var e = await WithinAsync(received.Task);
        Assert.Equal($"plugin.{endpoint.Id}.level_changed", e.Kind);
        Assert.Equal(21.0, e.Payload!["value"]);

        await pump.StopAndDrainAsync().WaitAsync(TimeSpan.FromSeconds(5));
        await bus.StopAsync(default);
        await hosted.StopAsync(default);
    }

    [Fact]
    public async Task InvokeAction_RefusesMissingArgUnknownActionAndClosedInstance()
    {
        using var dir = new PluginTempDir();
        await using var host = new PluginTestHost(dir);
        await host.InstallAsync(Dimmer());
        var endpoint = await host.CreateAsync(PluginTestPackages.DimmerId, "Dimmer");

        var closed = await endpoint.InvokeActionAsync("set_level", new Dictionary<string, object?> { ["value"] = 1 });
        Assert.Contains("is not running", closed.Error);

        await endpoint.OpenAsync();
        var missing = await endpoint.InvokeActionAsync("set_level", []);
        Assert.Contains("requires arg 'value'", missing.Error);
        var unknown = await endpoint.InvokeActionAsync("strobe", []);
        Assert.Contains("has no action 'strobe' (declared: set_level; dynamic: blackout)", unknown.Error);
        var positional = await endpoint.InvokeActionAsync("set_level", new Dictionary<string, object?> { ["arg0"] = "3" });
        Assert.Equal(3.0, Convert.ToDouble(positional.Data));
    }

    [Fact]
    public async Task RequireSignature_RefusesUnsignedAndAcceptsTrustedSigner()
    {
        using var dir = new PluginTempDir();
        await using var host = new PluginTestHost(dir, requireSignature: true);
        var (signed, publicPem, keyId) = PluginTestPackages.Signed(Dimmer());

        var unsigned = await Assert.ThrowsAsync<PluginValidationException>(() => host.InstallAsync(Dimmer()));
        Assert.Contains("not signed", unsigned.Message);
        await Assert.ThrowsAsync<PluginValidationException>(() => host.InstallAsync(signed));
        Assert.Empty(host.Manager.GetInstalled());

        host.TrustStore.Add("Test publisher", publicPem);
        var installed = await host.InstallAsync(signed);

        Assert.True(installed.Signed);
        Assert.Equal(keyId, installed.SignedByKeyId);
    }

    [Fact]
    public async Task WithoutRequireSignature_AnUntrustedSignatureIsStillRefused()
    {
        using var dir = new PluginTempDir();
        await using var host = new PluginTestHost(dir);
        var (signed, _, _) = PluginTestPackages.Signed(Dimmer());

        await Assert.ThrowsAsync<PluginValidationException>(() => host.InstallAsync(signed));
        var installed = await host.InstallAsync(Dimmer());
        Assert.False(installed.Signed);
    }

    [Fact]
    public async Task Install_GrantsOnlyDeclaredCapabilities_AndIsReloadedFromDisk()
    {
        using var dir = new PluginTempDir();
        await using (var host = new PluginTestHost(dir))
        {
            await host.InstallAsync(Dimmer(), "tcp", "http");
            Assert.True(host.Publisher.Published > 0);
        }

        await using var restarted = new PluginTestHost(dir);
        restarted.Manager.EnsureLoaded();
        var installed = Assert.Single(restarted.Manager.GetInstalled());
        Assert.Equal(["tcp"], installed.GrantedCapabilities);
        Assert.Equal("plugin:com.test.dimmer", Assert.Single(restarted.Manager.GetProviders()).ProviderType);

        Assert.True(await restarted.Manager.UninstallAsync(PluginTestPackages.DimmerId));
        Assert.Empty(restarted.Manager.GetInstalled());
        Assert.False(Directory.Exists(Path.Combine(dir.Sub("plugins"), PluginTestPackages.DimmerId)));
    }

    [Fact]
    public async Task CommandCoordinator_ExposesManifestAndDynamicActionsAsCommands()
    {
        using var dir = new PluginTempDir();
        await using var host = new PluginTestHost(dir);
        var commands = new CommandRegistry();
        var coordinator = new PluginCommandCoordinator(host.Registry, commands, NullLogger<PluginCommandCoordinator>.Instance);
        var changed = new List<string>();
        coordinator.DynamicCommandsChanged += (_, id) => { lock (changed) changed.Add(id); };
        await coordinator.StartAsync(default);
        await host.InstallAsync(Dimmer());
        var endpoint = await host.CreateAsync(PluginTestPackages.DimmerId, "Dimmer");
        await endpoint.OpenAsync();

        var setLevel = commands.Get(PluginCommandCoordinator.CommandId(endpoint.Id, "set_level"))!;
        Assert.Equal("value", Assert.Single(setLevel.Args!).Key);
        Assert.True(Assert.Single(setLevel.Args!).Required);
        var blackout = commands.Get($"plugin.{endpoint.Id}.blackout");
        Assert.NotNull(blackout);
        Assert.Contains(endpoint.Id, changed);

        var result = await setLevel.Handler(new ShowContext(), new Dictionary<string, object> { ["value"] = 5 }, default);
        Assert.True(result.Success, result.Error);
        Assert.Equal(5.0, endpoint.Variables["level"]);
        Assert.True((await blackout!.Handler(new ShowContext(), [], default)).Success);
        Assert.Equal(0.0, endpoint.Variables["level"]);

        // Closing drops the script's actions; removing the instance drops all its commands.
        await endpoint.CloseAsync();
        Assert.Null(commands.Get($"plugin.{endpoint.Id}.blackout"));
        await host.Registry.RemoveAsync(endpoint.Id);
        Assert.DoesNotContain(commands.All, c => c.Id.StartsWith($"plugin.{endpoint.Id}."));
        await coordinator.StopAsync(default);
    }

    [Fact]
    public async Task RepeatedOpenFaults_ParkTheInstance()
    {
        using var dir = new PluginTempDir();
        await using var host = new PluginTestHost(dir);
        var files = PluginTestPackages.DimmerFiles();
        files["main.lua"] = "local M = {}\nfunction M.init(cfg) end\nfunction M.connect() error('device offline') end\nreturn M";
        await host.InstallAsync(PluginTestPackages.Zip(files));
        var endpoint = await host.CreateAsync(PluginTestPackages.DimmerId, "Dimmer");

        for (var i = 1; i < PluginFaultTracker.DefaultThreshold; i++)
        {
            await Assert.ThrowsAnyAsync<Exception>(() => endpoint.OpenAsync());
            Assert.False(endpoint.IsParked);
        }
        await endpoint.OpenAsync();

        Assert.True(endpoint.IsParked);
        Assert.Equal(EndpointHealthState.Failed, endpoint.Health.State);
        Assert.Contains("Parked after repeated faults", endpoint.Health.Message);
        var refused = await endpoint.InvokeActionAsync("set_level", new Dictionary<string, object?> { ["value"] = 1 });
        Assert.Contains("is parked", refused.Error);
    }
}
