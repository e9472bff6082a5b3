/*
 * Exposes audio playback, player control, cartwall, playlist and mixer operations as registered
 * commands. All of them share the six services injected into the constructor. RegisterCommands
 * registers the one-off commands directly. For families that share an argument shape, it uses four
 * private helpers, which wrap a delegate in a common handler for lookup, error handling and result
 * shape. Player commands resolve one reference to possibly several players and act on each one.
 * Playlist and cartwall commands turn an ArgumentException from their service into a failed result
 * instead of letting it escape. ResolvePlayRequestAsync turns free text into a play request
 * through the library, with the file system as a last resort.
 */
using TelreLia.Core.Audio;
using TelreLia.Core.Commands;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Services;

namespace TelreLia.Api.Modules;

/// <summary>
/// The audio commands (<c>audio.*</c>) that OSC addresses, Lua scripts, decks and the command
/// route send: library playback, player control, cartwall, playlists and mixer buses.
/// </summary>
public sealed class AudioModule
{
    /// <summary>
    /// Module name stamped on every command registered here, including those built by the static
    /// playlist helper.
    /// </summary>
    private const string Module = "audio";

    private readonly IPlayerService _players;
    private readonly ILibraryService _library;
    private readonly CartwallStore _cartwall;
    private readonly CartwallTriggerService _cartwallTriggers;
    private readonly PlaylistPlaybackService _playlists;
    private readonly IAudioMixerRegistry _mixers;

    public AudioModule(
        IPlayerService players,
        ILibraryService library,
        CartwallStore cartwall,
        CartwallTriggerService cartwallTriggers,
        PlaylistPlaybackService playlists,
        IAudioMixerRegistry mixers)
    {
        _players = players;
        _library = library;
        _cartwall = cartwall;
        _cartwallTriggers = cartwallTriggers;
        _playlists = playlists;
        _mixers = mixers;
    }

    /// <summary>Registers every audio command with <paramref name="registry"/>.</summary>
    public void RegisterCommands(ICommandRegistry registry)
    {
        registry.Register(new Command
        {
            Id = "audio.play",
            Summary = "Play a library file (id or name, extension optional) or a file path",
            Module = Module,
            Args = [new CommandArgDef { Key = "file", Label = "File (library id, name or path)", Required = true }],
            Handler = async (_, args, _) =>
            {
                // Trimming makes a whitespace-only argument fail here. It also means surrounding
                // spaces never take part in the library or path lookup.
                var file = args.GetString("file").Trim();
                if (file.Length == 0) return CommandResult.Fail("file is required");
                // A null result means the text matched no library id, no library file name and no
                // existing file path.
                var request = await ResolvePlayRequestAsync(file);
                if (request is null) return CommandResult.Fail($"Audio file '{file}' not found");
                var player = await _players.PlayAsync(request);
                // PlayAsync returns a player even when playback fails, so the player's Error state
                // decides between Fail and Ok. On success the player itself becomes the result
                // data.
                return player.State == PlayerState.Error
                    ? CommandResult.Fail(player.ErrorMessage ?? "Playback failed")
                    : CommandResult.Ok(player);
            },
        });

        registry.Register(new Command
        {
            Id = "audio.stop_all",
            Summary = "Stop every player",
            Module = Module,
            Handler = async (_, _, _) =>
            {
                await _players.StopAllAsync();
                return CommandResult.Ok();
            },
        });

        // Stop, pause and resume need only the player reference. Each delegate returns whether
        // that one player was affected, and those results are counted.
        RegisterPlayerCommand(registry, "audio.stop", "Stop players (friendly id, player id or tag)", [],
            (player, _) => _players.StopAsync(player.Id));
        RegisterPlayerCommand(registry, "audio.pause", "Pause players (friendly id, player id or tag)", [],
            (player, _) => _players.PauseAsync(player.Id));
        RegisterPlayerCommand(registry, "audio.resume", "Resume players (friendly id, player id or tag)", [],
            (player, _) => _players.ResumeAsync(player.Id));
        RegisterPlayerCommand(registry, "audio.volume", "Set players' volume (0..1)",
            [new CommandArgDef { Key = "volume", Type = "number", Required = true }],
            (player, args) => _players.SetVolumeAsync(player.Id, args.GetFloat("volume")));
        // stopOnComplete defaults to false when omitted. durationMs is read as an integer and
        // targetVolume as a float.
        RegisterPlayerCommand(registry, "audio.fade", "Fade players to a volume over a duration",
            [
                new CommandArgDef { Key = "targetVolume", Type = "number", Required = true },
                new CommandArgDef { Key = "durationMs", Type = "number", Required = true },
                new CommandArgDef { Key = "stopOnComplete", Type = "toggle", Default = "false" },
            ],
            (player, args) => _players.FadeAsync(player.Id, new FadeRequest
            {
                TargetVolume = args.GetFloat("targetVolume"),
                DurationMs = args.GetInt("durationMs"),
                StopOnComplete = args.GetBool("stopOnComplete"),
            }));

        registry.Register(new Command
        {
            Id = "audio.cartwall.list",
            Summary = "List the cartwall pages and their tiles",
            Module = Module,
            Handler = async (_, _, _) =>
            {
                // Pages are listed by their Order, and tiles by row then column. Each tile also
                // carries a "row,col" string; for example row 2, column 3 gives "2,3", the form
                // the trigger command accepts. The playing flag is read live from the trigger
                // service for each tile.
                var pages = (await _cartwall.GetAllAsync()).OrderBy(p => p.Order).Select(p => new
                {
                    id = p.Id,
                    name = p.Name,
                    rows = p.Rows,
                    columns = p.Columns,
                    tiles = p.Buttons.OrderBy(b => b.Row).ThenBy(b => b.Column).Select(b =>
                    {
                        var config = b.Config;
                        return new
                        {
                            id = b.Id,
                            tile = $"{b.Row},{b.Column}",
                            row = b.Row,
                            col = b.Column,
                            label = config.Label,
                            mode = config.TriggerMode,
                            audioFileId = b.AudioFileId,
                            playing = _cartwallTriggers.IsPlaying(b),
                        };
                    }).ToList(),
                }).ToList();
                return CommandResult.Ok(pages);
            },
        });
        // Trigger and release share one helper. Release drops the action argument and always sends
        // "up".
        RegisterCartwallCommand(registry, "audio.cartwall.trigger", "Press a cartwall tile (action down or up)", release: false);
        RegisterCartwallCommand(registry, "audio.cartwall.release", "Release a cartwall tile", release: true);

        // Each playlist action is passed as a method group that takes the raw playlist reference
        // and returns the resulting state, or null when the playlist is not found.
        RegisterPlaylistCommand(registry, "audio.playlist.start", "Start a playlist at its first item", _playlists.StartAsync);
        RegisterPlaylistCommand(registry, "audio.playlist.stop", "Stop a playlist", _playlists.StopAsync);
        RegisterPlaylistCommand(registry, "audio.playlist.next", "Play a playlist's next item", _playlists.NextAsync);
        RegisterPlaylistCommand(registry, "audio.playlist.prev", "Play a playlist's previous item", _playlists.PrevAsync);
        registry.Register(new Command
        {
            Id = "audio.playlist.playItem",
            Summary = "Play one item of a playlist",
            Module = Module,
            Args =
            [
                new CommandArgDef { Key = "playlistId", Label = "Playlist (id, number or PL{n})", Required = true },
                new CommandArgDef { Key = "itemId", Required = true },
            ],
            Handler = async (_, args, _) =>
            {
                var playlist = args.GetString("playlistId");
                // itemId must parse as a GUID, so a malformed id fails before any playlist lookup.
                if (!Guid.TryParse(args.GetString("itemId"), out var itemId)) return CommandResult.Fail("itemId must be a GUID");
                try
                {
                    var state = await _playlists.PlayItemAsync(playlist, itemId);
                    // A null state cannot tell a missing playlist from a missing item, so the
                    // message names both. An ArgumentException from the service becomes a Fail
                    // carrying its message.
                    return state is null ? CommandResult.Fail($"Playlist '{playlist}' or its item not found") : CommandResult.Ok(state);
                }
                catch (ArgumentException ex)
                {
                    return CommandResult.Fail(ex.Message);
                }
            },
        });

        // The volume is clamped to 0..1 before it is assigned, so 1.5 becomes 1 and -0.2 becomes
        // 0.
        RegisterMixerCommand(registry, "audio.mixer.setMasterVolume", "Set an output bus's master volume (0..1)",
            new CommandArgDef { Key = "volume", Type = "number", Required = true },
            (mixer, args) => mixer.MasterVolume = Math.Clamp(args.GetFloat("volume"), 0f, 1f));
        // Negative delays are raised to zero, so -20 gives 0 ms, while 12.5 gives a 12.5 ms
        // TimeSpan.
        RegisterMixerCommand(registry, "audio.mixer.setOutputDelay", "Set an output bus's delay in milliseconds",
            new CommandArgDef { Key = "delayMs", Type = "number", Required = true },
            (mixer, args) => mixer.OutputDelay = TimeSpan.FromMilliseconds(Math.Max(0, args.GetFloat("delayMs"))));
    }

    /// <summary>
    /// A play request for a library id, a library file name (with or without its extension,
    /// any case) or an existing file path; null when none matches.
    /// </summary>
    private async Task<PlayRequest?> ResolvePlayRequestAsync(string file)
    {
        // Text that parses as a GUID is treated only as a library id. If no file has that id the
        // result is null, and no name or path lookup follows.
        if (Guid.TryParse(file, out var id))
            return await _library.GetByIdAsync(id) is null ? null : new PlayRequest { AudioFileId = id };

        // An exact file-name match wins over a match on the name without extension, and both
        // ignore case. For example, "Intro" matches "intro.wav" only when no file is named exactly
        // "Intro". When several files share a stem, the first in library order wins.
        var all = await _library.GetAllAsync();
        var match = all.FirstOrDefault(f => string.Equals(f.FileName, file, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f.FileName), file, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return new PlayRequest { AudioFileId = match.Id };
        // As a last resort the text is treated as a path and used only if the file exists on disk.
        return File.Exists(file) ? new PlayRequest { FileName = file } : null;
    }

    /// <summary>
    /// Builds one command whose arguments are playerId followed by extraArgs. The handler applies
    /// action to every player the reference resolves to.
    /// </summary>
    private void RegisterPlayerCommand(ICommandRegistry registry, string id, string summary, List<CommandArgDef> extraArgs,
        Func<Player, Dictionary<string, object>, Task<bool>> action)
    {
        registry.Register(new Command
        {
            Id = id,
            Summary = summary,
            Module = Module,
            Args = [new CommandArgDef { Key = "playerId", Label = "Player (friendly id, id or tag)", Required = true }, .. extraArgs],
            Handler = async (_, args, _) =>
            {
                var playerRef = args.GetString("playerId");
                // One reference can match several players, because it may be a friendly id, a
                // player id or a tag. No match at all fails the command.
                var players = _players.ResolvePlayers(playerRef);
                if (players.Count == 0) return CommandResult.Fail($"No player matches '{playerRef}'");
                var done = 0;
                // Players are handled one after another. A false from the action does not stop the
                // loop; it just leaves that player uncounted. For example, if a tag matches three
                // players and two succeed, the result is players = 2. Even a count of 0 is
                // returned as Ok.
                foreach (var player in players)
                    if (await action(player, args)) done++;
                return CommandResult.Ok(new { players = done });
            },
        });
    }

    private void RegisterCartwallCommand(ICommandRegistry registry, string id, string summary, bool release)
    {
        // Neither tile nor row/col is marked required, because either form is accepted; the
        // handler enforces that at least one is present.
        List<CommandArgDef> args =
        [
            new CommandArgDef { Key = "pageId", Required = true },
            new CommandArgDef { Key = "tile", Label = "Tile (\"row,col\" or button id)", Placeholder = "0,0" },
            new CommandArgDef { Key = "row", Type = "number" },
            new CommandArgDef { Key = "col", Type = "number" },
        ];
        // Only the trigger command gets the down/up action choice. Release always sends "up".
        if (!release)
        {
            args.Add(new CommandArgDef
            {
                Key = "action",
                Type = "select",
                Default = "down",
                Options = [new CommandArgOption { Value = "down" }, new CommandArgOption { Value = "up" }],
            });
        }

        registry.Register(new Command
        {
            Id = id,
            Summary = summary,
            Module = Module,
            Args = args,
            Handler = async (_, a, _) =>
            {
                // The page id must be a GUID; no lookup by name is done here.
                if (!Guid.TryParse(a.GetString("pageId"), out var pageId)) return CommandResult.Fail("pageId must be a GUID");
                var tile = a.GetString("tile");
                // row and col are consulted only when tile is blank. They are checked with
                // ContainsKey and combined into the same "row,col" form, so row 1, col 4 becomes
                // "1,4".
                if (string.IsNullOrWhiteSpace(tile))
                {
                    if (!a.ContainsKey("row") || !a.ContainsKey("col")) return CommandResult.Fail("tile or row and col are required");
                    tile = $"{a.GetInt("row")},{a.GetInt("col")}";
                }
                // An empty or blank action falls back to "down", just like an omitted one.
                var action = release ? "up" : a.GetString("action", "down");
                if (string.IsNullOrWhiteSpace(action)) action = "down";
                try
                {
                    // A null result means the tile was not found on the page. A result whose
                    // player ended in Error is reported as Fail with the player's message.
                    // Otherwise the whole trigger result is returned.
                    var result = await _cartwallTriggers.TriggerAsync(pageId, tile, action);
                    if (result is null) return CommandResult.Fail($"Cartwall tile '{tile}' not found on page {pageId}");
                    return result.Player is { State: PlayerState.Error } failed
                        ? CommandResult.Fail(failed.ErrorMessage ?? "Playback failed")
                        : CommandResult.Ok(result);
                }
                catch (ArgumentException ex)
                {
                    return CommandResult.Fail(ex.Message);
                }
            },
        });
    }

    private static void RegisterPlaylistCommand(ICommandRegistry registry, string id, string summary,
        Func<string, Task<PlaylistPlaybackState?>> action)
    {
        registry.Register(new Command
        {
            Id = id,
            Summary = summary,
            Module = Module,
            Args = [new CommandArgDef { Key = "playlistId", Label = "Playlist (id, number or PL{n})", Required = true }],
            Handler = async (_, args, _) =>
            {
                // The playlist reference is passed to the service unparsed; the label says it may
                // be an id, a number or PL{n}.
                var playlist = args.GetString("playlistId");
                try
                {
                    var state = await action(playlist);
                    return state is null ? CommandResult.Fail($"Playlist '{playlist}' not found") : CommandResult.Ok(state);
                }
                catch (ArgumentException ex)
                {
                    return CommandResult.Fail(ex.Message);
                }
            },
        });
    }

    private void RegisterMixerCommand(ICommandRegistry registry, string id, string summary, CommandArgDef valueArg,
        Action<IAudioMixer, Dictionary<string, object>> apply)
    {
        registry.Register(new Command
        {
            Id = id,
            Summary = summary,
            Module = Module,
            Args = [new CommandArgDef { Key = "endpointId", Label = "Output endpoint", Required = true }, valueArg],
            Handler = (_, args, _) =>
            {
                // Mixers are looked up by output endpoint id. An unknown id fails before the apply
                // delegate runs.
                var endpointId = args.GetString("endpointId");
                var mixer = _mixers.Get(endpointId);
                if (mixer is null) return Task.FromResult(CommandResult.Fail($"No mixer for endpoint '{endpointId}'"));
                // The delegate changes the mixer in place. The response then reports both the
                // current volume and the current delay, whichever one was set.
                apply(mixer, args);
                return Task.FromResult(CommandResult.Ok(new { endpointId, volume = mixer.MasterVolume, delayMs = mixer.OutputDelay.TotalMilliseconds }));
            },
        });
    }
}
