/*
 * Drives PlayerService over a real AudioEngine, checking the service's Player records and events
 * against the engine's own player objects. Each test gets a fresh engine, an empty service
 * provider that only supplies the scope factory, and WAV tones written to a temporary directory.
 * Tests that need local output start the engine and wait for IsRunning; the others send players to
 * a network sink id and pull that sink's mix themselves through MixForNetworkSink. DisposeAsync
 * stops the engine before disposing it and the provider, and then removes the files.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Tests.Audio;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with each other, so only one of them
/// uses the sound device at a time.
/// </summary>
[Collection(nameof(AudioSoundDeviceCollection))]
public sealed class AudioPlayerServiceTests : IAsyncLifetime
{
    private readonly string _dir = AudioTestSupport.NewTempDir();
    /// <summary>
    /// An empty provider still supplies IServiceScopeFactory, which is all the service's
    /// constructor takes from it here.
    /// </summary>
    private readonly ServiceProvider _services = new ServiceCollection().BuildServiceProvider();
    private readonly AudioEngine _engine = new(NullLogger<AudioEngine>.Instance);
    /// <summary>
    /// Assigned in InitializeAsync, before any test runs.
    /// </summary>
    private PlayerService _service = null!;

    public Task InitializeAsync()
    {
        _service = new PlayerService(_services.GetRequiredService<IServiceScopeFactory>(), _engine);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _engine.StopAsync(CancellationToken.None);
        _engine.Dispose();
        await _services.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A 660 Hz tone at amplitude 0.5, 48000 Hz stereo, lasting the given number of seconds.
    /// </summary>
    private string Tone(string name, double seconds)
        => AudioTestSupport.WriteWav(Path.Combine(_dir, name), 48000, 2, 0.5f, (660, seconds));

    [Fact]
    public async Task Play_loop_fade_and_stop_drive_the_player_and_raise_events()
    {
        await _engine.StartAsync(CancellationToken.None);
        Assert.True(await AudioTestSupport.WaitUntilAsync(() => _engine.IsRunning, TimeSpan.FromSeconds(5)));
        var started = new List<Player>();
        var changed = new List<Player>();
        // Continuations run asynchronously, so the awaiting test code does not run on the thread
        // that raised PlayerStopped.
        var stopped = new TaskCompletionSource<Player>(TaskCreationOptions.RunContinuationsAsynchronously);
        _service.PlayerStarted += (_, p) => started.Add(p);
        _service.PlayerStateChanged += (_, p) => changed.Add(p);
        _service.PlayerStopped += (_, p) => stopped.TrySetResult(p);

        var player = await _service.PlayAsync(new PlayRequest { FileName = Tone("loop.wav", 0.3), Loop = true, PlayerTag = "bed" });

        Assert.Equal(PlayerState.Playing, player.State);
        Assert.Single(started);
        // The service's Player and the engine's player are separate objects; looping is checked on
        // the engine's.
        var engineAudio = Assert.Single(_engine.GetActivePlayers());
        Assert.True(engineAudio.IsLooping);

        // A 0.3 s file keeps playing past its end while looping.
        await Task.Delay(600);
        Assert.Equal(AudioPlayerState.Playing, engineAudio.State);
        // Turning looping off reaches the engine player at once, as the next assert checks with no
        // wait.
        Assert.True(await _service.SetLoopAsync(player.Id, false));
        Assert.False(engineAudio.IsLooping);

        Assert.True(await _service.FadeAsync(player.Id, new FadeRequest { TargetVolume = 0.2f, DurationMs = 100 }));
        // While the 100 ms fade runs the service reports Fading; the test then polls IsFading and
        // expects the volume to settle at 0.2 to three decimal places.
        Assert.Equal(PlayerState.Fading, _service.GetPlayer(player.Id)!.State);
        Assert.True(await AudioTestSupport.WaitUntilAsync(() => _service.GetPlayer(player.Id)?.IsFading == false, TimeSpan.FromSeconds(2)));
        Assert.Equal(0.2f, _service.GetPlayer(player.Id)!.Volume, 3);
        Assert.Contains(changed, p => p.Id == player.Id);

        Assert.True(await _service.StopAsync(player.Id));
        Assert.Equal(PlayerState.Stopped, (await stopped.Task.WaitAsync(TimeSpan.FromSeconds(2))).State);
        // The engine drops its player some time after the stop, so the test polls for it.
        Assert.True(await AudioTestSupport.WaitUntilAsync(() => _engine.GetPlayer(engineAudio.Id) is null, TimeSpan.FromSeconds(2)));
        Assert.Empty(_service.GetActivePlayers());
    }

    [Fact]
    public async Task A_fade_back_up_before_a_stopping_fade_ends_keeps_the_player()
    {
        await _engine.StartAsync(CancellationToken.None);
        Assert.True(await AudioTestSupport.WaitUntilAsync(() => _engine.IsRunning, TimeSpan.FromSeconds(5)));
        var player = await _service.PlayAsync(new PlayRequest { FileName = Tone("bed.wav", 2), Loop = true });
        var engineAudio = Assert.Single(_engine.GetActivePlayers());

        // A 300 ms fade to silence that would stop the player when it ends.
        Assert.True(await _service.FadeAsync(player.Id, new FadeRequest { TargetVolume = 0f, DurationMs = 300, StopOnComplete = true }));
        // A second fade issued before the first ends replaces it, so the pending stop must never
        // run.
        Assert.True(await _service.FadeAsync(player.Id, new FadeRequest { TargetVolume = 1f, DurationMs = 50 }));
        // 600 ms is well past the 300 ms the first fade would have taken.
        await Task.Delay(600);

        Assert.True(await AudioTestSupport.WaitUntilAsync(() => _service.GetPlayer(player.Id)?.State == PlayerState.Playing, TimeSpan.FromSeconds(2)));
        // The engine still holds the very same player object, so it was never stopped and
        // recreated.
        Assert.Same(engineAudio, _engine.GetPlayer(engineAudio.Id));
    }

    [Fact]
    public async Task Master_volume_and_mute_raise_master_changed_only_on_change()
    {
        var raised = 0;
        _service.MasterChanged += (_, _) => raised++;

        // Four assignments with two repeats: only the first volume and the first mute change
        // anything, so MasterChanged fires twice, and both values reach the engine.
        _service.MasterVolume = 0.5f;
        _service.MasterVolume = 0.5f;
        _service.MasterMuted = true;
        _service.MasterMuted = true;

        Assert.Equal(2, raised);
        Assert.Equal(0.5f, _engine.MasterVolume);
        Assert.True(_engine.MasterMuted);
    }

    [Fact]
    public async Task A_player_that_ends_on_a_network_sink_leaves_the_engine()
    {
        // No local device runs; a network sink pulls the mix (a headless receiver box).
        var stopped = new TaskCompletionSource<Player>(TaskCreationOptions.RunContinuationsAsynchronously);
        _service.PlayerStopped += (_, p) => stopped.TrySetResult(p);

        // The engine is never started here; the player is routed to the sink "aes67:test" instead.
        var player = await _service.PlayAsync(new PlayRequest { FileName = Tone("short.wav", 0.2), OutputSinkId = "aes67:test" });
        var engineAudio = Assert.Single(_engine.GetActivePlayers());

        // The pump takes the network sender's place, pulling a block every 5 ms so the 0.2 s tone
        // plays through to its end.
        var block = new float[960];
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var pump = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                _engine.MixForNetworkSink("aes67:test", block, 0, block.Length);
                await Task.Delay(5);
            }
        });

        var ended = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The player stopped by reaching the end of the file, not by a stop call.
        Assert.True(ended.EndedNaturally);
        Assert.True(await AudioTestSupport.WaitUntilAsync(() => _engine.GetPlayer(engineAudio.Id) is null, TimeSpan.FromSeconds(2)));
        Assert.Null(_service.GetPlayer(player.Id));
        cts.Cancel();
        // Cancel the pump and await it so it no longer pulls from the engine when DisposeAsync
        // disposes it.
        await pump;
    }

    [Fact]
    public async Task Unplayable_or_missing_files_give_an_error_player_and_leave_nothing_behind()
    {
        var broken = Path.Combine(_dir, "broken.wav");
        await File.WriteAllTextAsync(broken, "not a wave file");

        // Neither a non-WAV file nor a missing path throws; each returns a player in the Error
        // state.
        var result = await _service.PlayAsync(new PlayRequest { FileName = broken });
        var missing = await _service.PlayAsync(new PlayRequest { FileName = Path.Combine(_dir, "nope.wav") });

        Assert.Equal(PlayerState.Error, result.State);
        Assert.StartsWith("Could not open audio file", result.ErrorMessage);
        Assert.Equal(PlayerState.Error, missing.State);
        Assert.Empty(_service.GetActivePlayers());
        Assert.Empty(_engine.GetActivePlayers());
        // The friendly id of the failed play is free again.
        var ok = await _service.PlayAsync(new PlayRequest { FileName = Tone("ok.wav", 1.0), OutputSinkId = "aes67:x" });
        Assert.Equal(1, ok.FriendlyId);
    }
}
