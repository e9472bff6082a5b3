/*
 * Checks the dmx global that LuaDmxApi gives Lua code, both in ad hoc scripts on AdHocScriptRunner
 * and in show scripts on LuaScriptHost. Each test builds a DmxHub over a scene store backed by the
 * in-memory repository, with a VirtualUniverseManager only where virtual channels are tested. The
 * asserts read the hub and the manager directly, so they confirm what the Lua calls really wrote,
 * including how out-of-range values are clamped.
 */
using TelreLia.Core.Dmx;
using TelreLia.Core.Storage;
using TelreLia.Io;
using TelreLia.Io.Dmx;
using TelreLia.Scripting;

namespace TelreLia.Tests.Scripting;

public class LuaDmxApiTests
{
    /// <summary>Scene repository kept in memory.</summary>
    private sealed class MemorySceneRepository : IRepository<DmxScene>
    {
        /// <summary>
        /// Scenes are keyed by Id, so saving a scene with an existing Id replaces it.
        /// </summary>
        private readonly Dictionary<string, DmxScene> _items = new();
        public Task<DmxScene?> GetAsync(string id) => Task.FromResult(_items.GetValueOrDefault(id));
        public Task<IReadOnlyList<DmxScene>> GetAllAsync() => Task.FromResult<IReadOnlyList<DmxScene>>(_items.Values.ToList());
        public Task SaveAsync(DmxScene entity) { _items[entity.Id] = entity; return Task.CompletedTask; }
        public Task DeleteAsync(string id) { _items.Remove(id); return Task.CompletedTask; }
        public Task<bool> ExistsAsync(string id) => Task.FromResult(_items.ContainsKey(id));
    }

    /// <summary>
    /// A fresh GUID name for each run avoids name clashes between runs on one runner.
    /// </summary>
    private static async Task<RunningAdHocScript> RunAdHocAsync(AdHocScriptRunner runner, string code)
    {
        var script = runner.Start(Guid.NewGuid().ToString("N"), code);
        var deadline = Environment.TickCount64 + 5000;
        while (script.Status == AdHocScriptStatus.Running && Environment.TickCount64 < deadline)
            await Task.Delay(10);
        return script;
    }

    [Fact]
    public async Task AdHocLua_SetsHubAndVirtualChannels()
    {
        var hub = new DmxHub(new DmxSceneStore(new MemorySceneRepository()));
        var virtualUniverses = new VirtualUniverseManager(new EndpointRegistry());
        using var runner = new AdHocScriptRunner();
        runner.RegisterGlobal("dmx", new LuaDmxApi(hub, virtualUniverses));

        // 300 and 999 are clamped to 255, and -4 to 0. set_virtual_range writes its three values
        // to channels 20, 21 and 22 of virtual universe 1.
        var script = await RunAdHocAsync(runner, """
            dmx.set(3, 10, 300)
            dmx.set(3, 11, -4)
            dmx.set_virtual(1, 5, 128)
            dmx.set_virtual_range(1, 20, { 1, 2, 999 })
            if dmx.get_universe_channel(3, 10) ~= 255 then error("hub read") end
            if dmx.get_virtual(1, 5) ~= 128 then error("virtual read") end
            """);

        Assert.Equal(AdHocScriptStatus.Completed, script.Status);
        // The hub's universe array is read by channel number: channel 10 holds 255 and channel 11
        // holds 0.
        Assert.Equal(255, hub.GetUniverse(3)![10]);
        Assert.Equal(0, hub.GetUniverse(3)![11]);
        Assert.Equal([1, 2, 255], new[] { 20, 21, 22 }.Select(ch => virtualUniverses.GetChannel(1, ch)));
    }

    [Fact]
    public async Task ShowScriptGlobal_BlacksOutTheHub()
    {
        var hub = new DmxHub(new DmxSceneStore(new MemorySceneRepository()));
        hub.SetChannel(2, 1, 90);
        // Show scripts get dmx through the globals passed to RunAsync, not through RegisterGlobal.
        var host = new LuaScriptHost(new RecordingScriptCommandBus());

        var result = await host.RunAsync("dmx.blackout() return dmx.get_universe_channel(2, 1)",
            new Dictionary<string, object?> { ["dmx"] = new LuaDmxApi(hub) });

        Assert.True(result.Success, result.Error);
        // A Lua number comes back as a double, so the channel value is compared as 0.0.
        Assert.Equal(0.0, result.Value);
        Assert.Equal(0, hub.GetUniverse(2)![1]);
    }

    [Fact]
    public async Task VirtualChannels_WithoutAManager_FailOnWriteAndReadAsZero()
    {
        var hub = new DmxHub(new DmxSceneStore(new MemorySceneRepository()));
        using var runner = new AdHocScriptRunner();
        runner.RegisterGlobal("dmx", new LuaDmxApi(hub));

        // Without a manager, get_virtual reads 0 and set_input returns a false value, and neither
        // raises an error.
        var read = await RunAdHocAsync(runner, "if dmx.get_virtual(1, 1) ~= 0 or dmx.set_input('x', 1, 1, 5) then error('bad') end");
        var write = await RunAdHocAsync(runner, "dmx.set_virtual(1, 1, 5)");

        Assert.Equal(AdHocScriptStatus.Completed, read.Status);
        // set_virtual raises an error instead, and its message names the missing manager.
        Assert.Equal(AdHocScriptStatus.Error, write.Status);
        Assert.Contains("Virtual universe manager not configured", write.Error);
    }
}
