/*
 * Tests spatial routing of players over a two-speaker layout built in the constructor: L at X -1
 * and R at X 1, each on channel 0 of its own network sink. Tests add outputs with Output, then
 * save the layout; a SpatialAudioRouter finds it through ISpatialService in a service provider.
 * PlayerService sends players to "spatial:" plus an output id, and the router's per-speaker levels
 * are checked both directly and by pulling each speaker's sink mix. A DMX bridge over a virtual
 * universe turns channel changes into output moves, which AudioNetMovedOutputs records after
 * asking the router to recompute.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Core.Spatial;
using TelreLia.Core.Storage;
using TelreLia.Io;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Models;
using TelreLia.Io.Audio.Services;
using TelreLia.Io.Dmx;

namespace TelreLia.Tests.AudioNetwork;

public sealed class AudioNetSpatialTests : IDisposable
{
    private readonly string _dir = AudioNetSupport.NewTempDir();
    private readonly SpatialLayoutService _layouts;
    private readonly ServiceProvider _services;
    private readonly SpatialAudioRouter _router;
    /// <summary>
    /// Held in memory and changed by each test; nothing reaches the layout service until the test
    /// saves it.
    /// </summary>
    private readonly SpatialLayout _layout = new() { Name = "Stage" };
    private readonly SpatialSpeaker _left;
    private readonly SpatialSpeaker _right;

    public AudioNetSpatialTests()
    {
        _layouts = new SpatialLayoutService(new SystemDataDirectory(_dir));
        // The layout service is the ISpatialService the router resolves through its scopes, so
        // router and test see the same layouts.
        _services = new ServiceCollection().AddSingleton<ISpatialService>(_layouts).BuildServiceProvider();
        _router = new SpatialAudioRouter(_services.GetRequiredService<IServiceScopeFactory>(), NullLogger<SpatialAudioRouter>.Instance);
        _left = new SpatialSpeaker { LayoutId = _layout.Id, Name = "L", DeviceId = "aes67:left", X = -1, Channels = [0] };
        _right = new SpatialSpeaker { LayoutId = _layout.Id, Name = "R", DeviceId = "aes67:right", X = 1, Channels = [0] };
        _layout.Speakers = [_left, _right];
    }

    public void Dispose()
    {
        _services.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Adds an output at X to the unsaved layout, with DMX channel dmxX driving X and dmxX + 1
    /// driving Y from the given source endpoint.
    /// </summary>
    private SpatialOutput Output(string name, double x, string? dmxSource, int dmxX = 10, bool dmx = true)
    {
        var output = new SpatialOutput
        {
            LayoutId = _layout.Id, Name = name, X = x, DmxControlEnabled = dmx,
            DmxChannelX = dmxX, DmxChannelY = dmxX + 1, DmxSourceEndpointId = dmxSource,
        };
        _layout.Outputs.Add(output);
        return output;
    }

    /// <summary>Starts a DMX bridge over a virtual universe that is already open, so only later changes arrive.</summary>
    private async Task<(DmxSpatialBridge Bridge, VirtualDmxEndpoint Dmx, AudioNetMovedOutputs Moves)> BridgeAsync(VirtualDmxEndpoint dmx)
    {
        var registry = new EndpointRegistry();
        registry.AddEndpoint(dmx);
        await dmx.OpenAsync();
        var moves = new AudioNetMovedOutputs(_router);
        // The bridge reads the layouts, finds the DMX source through the registry, and reports
        // each move to the recorder.
        var bridge = new DmxSpatialBridge(_layouts, registry, moves);
        await bridge.StartAsync(CancellationToken.None);
        return (bridge, dmx, moves);
    }

    [Fact]
    public async Task A_cue_on_a_spatial_output_is_louder_on_the_nearer_speaker_and_follows_a_dmx_move()
    {
        var dmx = new VirtualDmxEndpoint(1);
        // At X -0.8 the output sits close to the left speaker.
        var voice = Output("Voice", -0.8, dmx.Id);
        await _layouts.SaveLayoutAsync(_layout);
        var engine = new AudioEngine(NullLogger<AudioEngine>.Instance) { SpatialRouter = _router };
        var players = new PlayerService(_services.GetRequiredService<IServiceScopeFactory>(), engine, _layouts, _router);
        var (bridge, _, moves) = await BridgeAsync(dmx);
        try
        {
            var cue = await players.PlayAsync(new PlayRequest
            {
                FileName = AudioNetSupport.WriteTone(Path.Combine(_dir, "tone.wav"), 750, 3),
                OutputSinkId = "spatial:" + voice.Id,
            });
            // Sink levels before the move, for comparison with the router's computed levels.
            var (leftBefore, rightBefore) = SpeakerLevels(engine);
            var levels = _router.GetPlayerState(cue.Id)!.Levels;

            // Channel 10 at 255 and 11 at 128; the asserts below put 255 at X 1.0 and 128 within
            // 0.01 of Y 0.
            dmx.SetChannels(10, [255, 128]);
            // A recorded move means the router has already recomputed, since the recorder enqueues
            // only after that.
            Assert.True(await AudioNetSupport.WaitUntilAsync(() => !moves.Moves.IsEmpty, TimeSpan.FromSeconds(5)));
            var (leftAfter, rightAfter) = SpeakerLevels(engine);
            // A fresh service over the same directory reads the stored position, proving the move
            // was saved, not just held in memory.
            var stored = await new SpatialLayoutService(new SystemDataDirectory(_dir)).GetOutputByIdAsync(voice.Id);

            Assert.Equal(PlayerState.Playing, cue.State);
            Assert.True(levels[_left.Id] > 5 * levels[_right.Id]);
            // The ratio of the router's levels must match the ratio of the mixed RMS within 5%, so
            // the levels are what the mix actually applies.
            Assert.Equal(levels[_left.Id] / levels[_right.Id], leftBefore / rightBefore, 0.05 * leftBefore / rightBefore);
            Assert.Equal((voice.Id.ToString(), 1.0), (moves.Moves.Single().Zone, moves.Moves.Single().X));
            Assert.Equal(1.0, stored!.X);
            Assert.Equal(0.0, stored.Y, 0.01);
            // After the move to X 1 the right speaker is more than five times louder.
            Assert.True(rightAfter > 5 * leftAfter);
        }
        finally
        {
            // The bridge is stopped before it and the engine are disposed.
            await bridge.StopAsync(CancellationToken.None);
            bridge.Dispose();
            engine.Dispose();
        }
    }

    [Fact]
    public async Task A_spatial_cue_faded_out_with_stop_leaves_the_router()
    {
        var voice = Output("Voice", 0, null);
        await _layouts.SaveLayoutAsync(_layout);
        // The engine is never started; the fade and its stop run without a device.
        using var engine = new AudioEngine(NullLogger<AudioEngine>.Instance) { SpatialRouter = _router };
        var players = new PlayerService(_services.GetRequiredService<IServiceScopeFactory>(), engine, _layouts, _router);
        var cue = await players.PlayAsync(new PlayRequest
        {
            FileName = AudioNetSupport.WriteTone(Path.Combine(_dir, "fade.wav"), 750, 3),
            OutputSinkId = "spatial:" + voice.Id,
        });
        Assert.True(_router.IsSpatialPlayer(cue.Id));

        Assert.True(await players.FadeAsync(cue.Id, new FadeRequest { TargetVolume = 0f, DurationMs = 100, StopOnComplete = true }));

        Assert.True(await AudioNetSupport.WaitUntilAsync(() => players.GetPlayer(cue.Id) is null, TimeSpan.FromSeconds(5)));
        // Stopping at the end of the fade also unregisters the player from the router.
        Assert.False(_router.IsSpatialPlayer(cue.Id));
    }

    [Fact]
    public async Task Disabled_speakers_get_no_level_and_dmx_moves_only_enabled_outputs_of_that_universe()
    {
        var dmx = new VirtualDmxEndpoint(1);
        // An output driven from a different endpoint, which the DMX change must not move.
        var other = Output("Other universe", 0.5, "another-endpoint");
        var off = Output("Not DMX", 0.5, dmx.Id, dmx: false);
        // X on channel 512 puts Y on 513, beyond the 512-channel frame, so this output is not
        // moved.
        var beyond = Output("Beyond the frame", 0.5, dmx.Id, dmxX: 512);
        // The source id upper-cased still matches, so endpoint ids are compared without regard to
        // case; the right speaker is disabled for this output.
        var solo = Output("Solo", 0.5, dmx.Id.ToUpperInvariant());
        solo.DisabledSpeakerIds = [_right.Id];
        await _layouts.SaveLayoutAsync(_layout);
        var (bridge, _, moves) = await BridgeAsync(dmx);
        try
        {
            var stray = Guid.NewGuid();
            // A player registered with an output id that no layout contains gets no state.
            await _router.RegisterSpatialPlayerAsync(stray, Guid.NewGuid());
            var player = Guid.NewGuid();
            await _router.RegisterSpatialPlayerAsync(player, solo.Id);
            // Zeros on channels 10 and 11, which the asserts below put at X and Y of -1.0.
            dmx.SetChannels(10, [0, 0]);
            Assert.True(await AudioNetSupport.WaitUntilAsync(() => !moves.Moves.IsEmpty, TimeSpan.FromSeconds(5)));
            var all = (await _layouts.GetAllLayoutsAsync()).Single().Outputs;

            Assert.Null(_router.GetPlayerState(stray));
            // With the right speaker disabled only the left gets a level, and it is the full 1.0.
            Assert.Equal([_left.Id], _router.GetPlayerState(player)!.Levels.Keys);
            Assert.Equal(1.0, _router.GetPlayerState(player)!.Levels[_left.Id], 6);
            Assert.Equal(solo.Id.ToString(), moves.Moves.Single().Zone);
            Assert.Equal((-1.0, -1.0), (all.Single(o => o.Id == solo.Id).X, all.Single(o => o.Id == solo.Id).Y));
            // The other three outputs keep their starting X of 0.5.
            Assert.All(all.Where(o => o.Id != solo.Id), o => Assert.Equal(0.5, o.X));
            Assert.Single(_router.GetPlayerState(player)!.SpeakerInfo);
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            bridge.Dispose();
        }
    }

    /// <summary>RMS of one 20 ms block pulled for each speaker's sink.</summary>
    private static (double Left, double Right) SpeakerLevels(AudioEngine engine)
    {
        // Each sink's block is pulled separately, so each array holds one speaker's mix alone.
        var left = new float[1920];
        var right = new float[1920];
        engine.MixForNetworkSink("aes67:left", left, 0, left.Length);
        engine.MixForNetworkSink("aes67:right", right, 0, right.Length);
        return (AudioNetSupport.Rms(left), AudioNetSupport.Rms(right));
    }
}

/// <summary>The host's zone-move push as the program joins it: records the move and has the router recompute the levels.</summary>
internal sealed class AudioNetMovedOutputs(SpatialAudioRouter router) : ISpatialPositionNotifier
{
    /// <summary>
    /// A concurrent queue, since the test reads it while the bridge writes to it.
    /// </summary>
    public ConcurrentQueue<(string Zone, double X, double Y)> Moves { get; } = new();

    public async Task NotifyZoneMoved(string zoneId, double x, double y)
    {
        // The router recomputes before the move is recorded, so a test that sees the move also
        // sees the new levels.
        await router.OnSpatialOutputMovedAsync(Guid.Parse(zoneId));
        Moves.Enqueue((zoneId, x, y));
    }
}
