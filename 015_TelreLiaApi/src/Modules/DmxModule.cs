/*
 * Exposes DMX channel setting, blackout and scene recall on the shared hub, plus channel setting
 * on virtual DMX endpoints found in the endpoint registry. Each argument is read by its name when
 * present and otherwise from the positional arg{index} key. This lets the same command serve named
 * callers and positional OSC messages. Channels outside 1..512 are rejected, or skipped in bulk.
 * Values are clamped to 0..255 before they are cast to a byte.
 */
using TelreLia.Core.Commands;
using TelreLia.Core.Dmx;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Dmx;

namespace TelreLia.Api.Modules;

/// <summary>
/// The DMX commands: channels, blackout and scene recall on the <see cref="DmxHub"/>, and
/// channels of virtual DMX endpoints. Arguments come by name (scripts, HTTP) or as the OSC
/// positional <c>arg0..argN</c>.
/// </summary>
public sealed class DmxModule
{
    private readonly DmxHub _hub;
    private readonly IEndpointRegistry _endpoints;

    public DmxModule(DmxHub hub, IEndpointRegistry endpoints)
    {
        _hub = hub;
        _endpoints = endpoints;
    }

    /// <summary>Registers the DMX commands in <paramref name="registry"/>.</summary>
    public void RegisterCommands(ICommandRegistry registry)
    {
        registry.Register(new Command
        {
            Id = "dmx.set",
            Summary = "Set one channel of a DMX universe",
            Module = "dmx",
            Args =
            [
                new CommandArgDef { Key = "universe", Label = "Universe", Type = "number", Required = true },
                new CommandArgDef { Key = "channel", Label = "Channel (1-512)", Type = "number", Required = true },
                new CommandArgDef { Key = "value", Label = "Value (0-255)", Type = "number", Required = true },
            ],
            Handler = (_, args, _) =>
            {
                // The positional fallbacks are arg0, arg1 and arg2. For example, OSC args 1, 10,
                // 300 give universe 1, channel 10 and a value that is clamped to 255.
                var universe = IntArg(args, "universe", 0);
                var channel = IntArg(args, "channel", 1);
                var value = IntArg(args, "value", 2);
                if (universe is null || channel is null || value is null)
                    return Task.FromResult(CommandResult.Fail("universe, channel and value are required"));
                // Only negative universes are rejected here; no upper bound is checked in this
                // handler.
                if (universe < 0) return Task.FromResult(CommandResult.Fail("universe must not be negative"));
                if (channel is < 1 or > 512) return Task.FromResult(CommandResult.Fail("channel must be 1-512"));
                // Clamping before the cast keeps 300 at 255. An unchecked byte cast alone would
                // wrap 300 to 44.
                var level = (byte)Math.Clamp(value.Value, 0, 255);
                _hub.SetChannel(universe.Value, channel.Value, level);
                return Task.FromResult(CommandResult.Ok(new { universe, channel, value = level }));
            },
        });

        registry.Register(new Command
        {
            Id = "dmx.blackout",
            Summary = "Set every channel of every universe to zero",
            Module = "dmx",
            Handler = (_, _, _) =>
            {
                _hub.Blackout();
                return Task.FromResult(CommandResult.Ok());
            },
        });

        registry.Register(new Command
        {
            Id = "dmx.scene.recall",
            Summary = "Recall a saved DMX scene by name",
            Module = "dmx",
            Args = [new CommandArgDef { Key = "name", Label = "Scene", Required = true }],
            Handler = (_, args, _) =>
            {
                // The scene name comes from name or else arg0, and an empty name fails before the
                // hub is asked.
                var name = StringArg(args, "name", 0);
                if (string.IsNullOrEmpty(name)) return Task.FromResult(CommandResult.Fail("name is required"));
                return Task.FromResult(_hub.RecallScene(name)
                    ? CommandResult.Ok(new { name })
                    : CommandResult.Fail($"Scene '{name}' not found"));
            },
        });

        registry.Register(new Command
        {
            Id = "dmx.virtual.set",
            Summary = "Set one channel of a virtual DMX endpoint",
            Module = "dmx",
            Args =
            [
                new CommandArgDef { Key = "endpointId", Label = "Endpoint", Required = true, OptionsSource = "endpoints" },
                new CommandArgDef { Key = "channel", Label = "Channel (1-512)", Type = "number", Required = true },
                new CommandArgDef { Key = "value", Label = "Value (0-255)", Type = "number", Required = true },
            ],
            Handler = (_, args, _) =>
            {
                // The endpoint is taken only from the named endpointId argument. An id belonging
                // to a non-virtual endpoint also counts as not found, because the as-cast yields
                // null.
                if (FindVirtual(args) is not { } endpoint)
                    return Task.FromResult(CommandResult.Fail($"Virtual DMX endpoint '{args.GetString("endpointId")}' not found"));
                // Because the endpoint is never positional here, the channel falls back to arg0
                // and the value to arg1.
                var channel = IntArg(args, "channel", 0);
                var value = IntArg(args, "value", 1);
                if (channel is null || value is null)
                    return Task.FromResult(CommandResult.Fail("channel and value are required"));
                if (channel is < 1 or > 512) return Task.FromResult(CommandResult.Fail("channel must be 1-512"));
                var level = (byte)Math.Clamp(value.Value, 0, 255);
                endpoint.SetChannel(channel.Value, level);
                return Task.FromResult(CommandResult.Ok(new { endpointId = endpoint.Id, channel, value = level }));
            },
        });

        registry.Register(new Command
        {
            Id = "dmx.virtual.set-bulk",
            Summary = "Set several channels of a virtual DMX endpoint from channel/value pairs",
            Module = "dmx",
            Args = [new CommandArgDef { Key = "endpointId", Label = "Endpoint", Required = true, OptionsSource = "endpoints" }],
            Handler = (_, args, _) =>
            {
                if (FindVirtual(args) is not { } endpoint)
                    return Task.FromResult(CommandResult.Fail($"Virtual DMX endpoint '{args.GetString("endpointId")}' not found"));
                var set = 0;
                // Only positional pairs are read: arg0/arg1, then arg2/arg3, and so on. The loop
                // ends at the first pair with a member missing, so an odd trailing argument is
                // ignored.
                for (var i = 0; args.ContainsKey($"arg{i}") && args.ContainsKey($"arg{i + 1}"); i += 2)
                {
                    var channel = IntArg(args, $"arg{i}", i);
                    var value = IntArg(args, $"arg{i + 1}", i + 1);
                    // An unreadable pair fails the whole command, but channels set by earlier
                    // pairs stay set. For example, with arg0=1, arg1=255, arg2=x and arg3=0,
                    // channel 1 is set and the command then fails on pair 2.
                    if (channel is null || value is null)
                        return Task.FromResult(CommandResult.Fail($"pair {i / 2 + 1} is not a channel and a value"));
                    // A pair with a channel outside 1..512 is skipped silently and is not counted.
                    if (channel is < 1 or > 512) continue;
                    endpoint.SetChannel(channel.Value, (byte)Math.Clamp(value.Value, 0, 255));
                    set++;
                }
                // The channels field counts only the pairs that were actually applied.
                return Task.FromResult(CommandResult.Ok(new { endpointId = endpoint.Id, channels = set }));
            },
        });
    }

    /// <summary>
    /// Only endpoints of the virtual DMX type are returned; any other type, or an unknown id, gives
    /// null.
    /// </summary>
    private VirtualDmxEndpoint? FindVirtual(Dictionary<string, object> args)
        => _endpoints.GetById(args.GetString("endpointId")) as VirtualDmxEndpoint;

    /// <summary>The argument named <paramref name="key"/>, else the positional <c>arg{index}</c>.</summary>
    private static string ArgKey(Dictionary<string, object> args, string key, int index)
        => args.TryGetValue(key, out var named) && named is not null ? key : $"arg{index}";

    /// <summary>
    /// Reads an integer from the named or positional key. An absent or null argument gives null.
    /// int.MinValue is passed to Get as the fallback and then mapped to null, so an argument equal
    /// to int.MinValue also reads as missing.
    /// </summary>
    private static int? IntArg(Dictionary<string, object> args, string key, int index)
    {
        var name = ArgKey(args, key, index);
        if (!args.TryGetValue(name, out var raw) || raw is null) return null;
        var value = args.Get(name, int.MinValue);
        return value == int.MinValue ? null : value;
    }

    /// <summary>
    /// Reads a string from the named key when that key is present and non-null, and from the
    /// positional key otherwise.
    /// </summary>
    private static string StringArg(Dictionary<string, object> args, string key, int index)
        => args.GetString(ArgKey(args, key, index));
}
