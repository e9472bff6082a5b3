/*
 * Checks the core DMX pieces: DmxHub over a scene store read from the show database, and
 * DmxPatchEngine merging inputs into one patched output. Merge builds an engine with a single
 * patch from source universe 1 to output "out" universe 1, captures each OutputReady frame and
 * returns the last one after feeding. Frame builds 512-byte frames from 1-based channel numbers.
 * The crossfade test polls the engine's fade progress so it can sample one frame mid-blend and
 * another after the fade ends.
 */
using TelreLia.Core.Dmx;
using TelreLia.Core.Storage;

namespace TelreLia.Tests.Core;

public class CoreDmxTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telrelia-dmx-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Hub_sets_channels_recalls_a_stored_scene_and_blacks_out()
    {
        var repo = new LiteDbRepository<DmxScene>(new ShowDataDirectory(_dir));
        // A scene holding universe 2 at 40 on every channel; the first repository is disposed
        // before a second one opens the same database.
        await repo.SaveAsync(new DmxScene { Name = "warm", Universes = { [2] = Enumerable.Repeat((byte)40, 512).ToArray() } });
        repo.Dispose();

        // A fresh store reads the scene back from the show database.
        var hub = new DmxHub(new DmxSceneStore(new LiteDbRepository<DmxScene>(new ShowDataDirectory(_dir))));
        var changes = new List<DmxUniverseChangedEventArgs>();
        hub.UniverseChanged += (_, e) => changes.Add(e);

        // Hub channels are 1-based: channel 512 is indexer 512 on the universe and index 511 in
        // the event's data.
        hub.SetChannel(1, 512, 200);
        Assert.Equal(200, hub.GetUniverse(1)![512]);
        Assert.Equal(200, changes[^1].Data[511]);

        Assert.True(hub.RecallScene("warm"));
        Assert.False(hub.RecallScene("missing"));
        Assert.Equal(40, hub.GetUniverse(2)![1]);

        hub.Blackout();
        // Blackout zeroes every universe, including the one the recalled scene filled.
        Assert.All(hub.GetUniverses(), u => Assert.All(u.GetChannelsCopy(), v => Assert.Equal(0, v)));
    }

    /// <summary>
    /// Every input reads source universe 1 at priority 100 unless set.
    /// </summary>
    private static PatchInput Input(string source, int priority = 100, bool backup = false) =>
        new() { SourceId = source, SourceUniverse = 1, Priority = priority, IsBackup = backup };

    private static byte[] Frame(params (int channel, byte value)[] values)
    {
        var frame = new byte[512];
        // Channel numbers are 1-based, so channel 1 lands at index 0.
        foreach (var (channel, value) in values) frame[channel - 1] = value;
        return frame;
    }

    private static byte[] Merge(MergeMode mode, Action<DmxPatchEngine> feed, params PatchInput[] inputs)
    {
        using var engine = new DmxPatchEngine();
        engine.AddPatch(new Patch { Id = "p", Name = "main", OutputId = "out", OutputUniverse = 1, MergeMode = mode, Inputs = inputs.ToList() });
        byte[]? last = null;
        // Each output frame replaces the last; if no frame is emitted Merge returns null.
        engine.OutputReady += (_, e) => last = e.Data;
        feed(engine);
        return last!;
    }

    [Fact]
    public void Patch_merge_modes_combine_inputs_by_their_rule()
    {
        void Feed(DmxPatchEngine e)
        {
            e.ProcessInput("a", 1, Frame((1, 100), (2, 0)));
            e.ProcessInput("b", 1, Frame((1, 50), (2, 80)));
        }

        // HTP takes the highest per channel: max(100, 50) = 100 and max(0, 80) = 80.
        var htp = Merge(MergeMode.HTP, Feed, Input("a"), Input("b"));
        Assert.Equal(new byte[] { 100, 80 }, htp[..2]);

        // LTP takes the latest input, b: 50 and 80.
        var ltp = Merge(MergeMode.LTP, Feed, Input("a"), Input("b"));
        Assert.Equal(new byte[] { 50, 80 }, ltp[..2]);

        // Higher priority wins channel by channel; zero counts as unset.
        var priority = Merge(MergeMode.Priority, Feed, Input("a", priority: 200), Input("b", priority: 10));
        // a wins channel 1 with 100; its channel 2 is 0, so b's 80 shows there.
        Assert.Equal(new byte[] { 100, 80 }, priority[..2]);

        // Backup: the main input feeds the output, the backup stays out until switched to.
        var backup = Merge(MergeMode.Backup, Feed, Input("a"), Input("b", backup: true));
        // Only a feeds the output: 100, and 0 where a sent 0.
        Assert.Equal(new byte[] { 100, 0 }, backup[..2]);
    }

    [Fact]
    public void Switching_to_the_backup_input_moves_the_output_to_it()
    {
        using var engine = new DmxPatchEngine();
        var main = Input("main");
        var spare = Input("spare", backup: true);
        engine.AddPatch(new Patch { Id = "p", Name = "main", OutputId = "out", OutputUniverse = 1, MergeMode = MergeMode.Backup, Inputs = { main, spare } });
        byte[]? last = null;
        engine.OutputReady += (_, e) => last = e.Data;

        engine.ProcessInput("main", 1, Frame((1, 10)));
        engine.ProcessInput("spare", 1, Frame((1, 250)));
        // Before the switch the output follows main's 10, not spare's 250.
        Assert.Equal(10, last![0]);

        Assert.True(engine.SwitchActiveInput("main", "spare"));
        engine.ProcessInput("spare", 1, Frame((1, 250)));
        Assert.Equal(250, last[0]);
        // Switching to an input that is not in the patch returns false.
        Assert.False(engine.SwitchActiveInput("main", "nobody"));
    }

    [Fact]
    public async Task A_crossfaded_switch_blends_from_the_old_input_to_the_new()
    {
        using var engine = new DmxPatchEngine();
        var main = Input("main");
        var spare = Input("spare", backup: true);
        engine.AddPatch(new Patch { Id = "p", Name = "main", OutputId = "out", OutputUniverse = 1, MergeMode = MergeMode.Backup, Inputs = { main, spare } });
        byte[]? last = null;
        engine.OutputReady += (_, e) => last = e.Data;
        engine.ProcessInput("main", 1, Frame((1, 0)));
        engine.ProcessInput("spare", 1, Frame((1, 200)));
        // Switch to main without a fade first, so the crossfade starts from main's 0.
        Assert.True(engine.SwitchActiveInput("p", "main"));

        Assert.True(engine.SwitchActiveInput("p", "spare", fadeDurationMs: 5000));
        // Past 1% of the fade the blend of 0 and 200 is at least 2, so it cannot round to 0.
        while (engine.GetCrossfadeState("p") is { Progress: < 0.01f }) await Task.Delay(5);
        engine.ProcessInput("spare", 1, Frame((1, 200)));
        // Mid-fade the output lies strictly between main's 0 and spare's 200.
        Assert.InRange(last![0], 1, 199);

        while (engine.GetCrossfadeState("p") != null) await Task.Delay(20);
        engine.ProcessInput("spare", 1, Frame((1, 200)));
        Assert.Equal(200, last[0]);
    }
}
