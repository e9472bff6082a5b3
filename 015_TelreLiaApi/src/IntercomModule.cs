/*
 * Exposes the intercom to the command system and to script triggers. RegisterCommands adds six
 * commands whose handlers read and check their arguments, call the intercom service or the LLM
 * participant runner, and turn a true/false or null outcome into an Ok or Fail result with a
 * message that names the inputs. The Emit methods send intercom changes to the plugin event bus
 * under fixed kinds. They do not wait for delivery, and some carry an empty payload. The module
 * keeps no state of its own beyond the three services it is given.
 */
using TelreLia.Core.Audio.Signaling;
using TelreLia.Core.Commands;
using TelreLia.Core.Intercom;
using TelreLia.Io.Intercom;
using TelreLia.Plugins;

namespace TelreLia.Api;

/// <summary>
/// The intercom commands (<c>intercom.*</c>, also <c>show.intercom</c> in scripts) and the
/// intercom's events on the plugin event bus, where script triggers pick them up:
/// <c>intercom.enabled</c>, <c>intercom.channels</c>, <c>intercom.routes</c>,
/// <c>intercom.llmBindings</c> and <c>intercom.tone</c>.
/// </summary>
public sealed class IntercomModule
{
    private readonly IntercomService _intercom;
    private readonly IntercomLlmParticipantRunner _llm;
    private readonly PluginEventBus _events;

    public IntercomModule(IntercomService intercom, IntercomLlmParticipantRunner llm, PluginEventBus events)
    {
        _intercom = intercom;
        _llm = llm;
        _events = events;
    }

    /// <summary>Registers the intercom commands in <paramref name="registry"/>.</summary>
    public void RegisterCommands(ICommandRegistry registry)
    {
        // The handler awaits the media server's start. Both results read LiveKitStatus afterwards,
        // so a failure message also reports the state the server was left in.
        registry.Register(new Command
        {
            Id = "intercom.enable",
            Summary = "Start the intercom's media server",
            Module = "intercom",
            Handler = async (_, _, ct) => await _intercom.EnsureSidecarAsync(ct)
                ? CommandResult.Ok(new { status = _intercom.LiveKitStatus.ToString() })
                : CommandResult.Fail($"Media server did not start ({_intercom.LiveKitStatus})"),
        });
        // Whenever the stop call returns, the handler reports Ok. Whether the server actually
        // stopped shows only in the status read after the call.
        registry.Register(new Command
        {
            Id = "intercom.disable",
            Summary = "Stop the intercom's media server when nothing needs it",
            Module = "intercom",
            Handler = async (_, _, ct) =>
            {
                await _intercom.StopSidecarIfIdleAsync(ct);
                return CommandResult.Ok(new { status = _intercom.LiveKitStatus.ToString() });
            },
        });
        registry.Register(new Command
        {
            Id = "intercom.route.set",
            Summary = "Turn an intercom route on or off",
            Module = "intercom",
            Args =
            [
                new CommandArgDef { Key = "routeId", Label = "Route", Required = true },
                new CommandArgDef { Key = "enabled", Label = "Enabled", Type = "boolean", Required = true },
                new CommandArgDef { Key = "gain", Label = "Gain", Type = "number" },
            ],
            Handler = async (_, args, _) =>
            {
                var routeId = args.GetString("routeId");
                if (string.IsNullOrWhiteSpace(routeId)) return CommandResult.Fail("routeId is required");
                // An absent key becomes null rather than false or 0, so SetRouteAsync can tell
                // "not given" apart from an explicit value. For example, args holding only routeId
                // and gain pass enabled as null.
                bool? enabled = args.ContainsKey("enabled") ? args.GetBool("enabled") : null;
                float? gain = args.ContainsKey("gain") ? args.GetFloat("gain") : null;
                var route = await _intercom.SetRouteAsync(routeId, enabled, gain);
                // SetRouteAsync gives null when the route id is unknown, and that becomes a Fail
                // naming the id. Otherwise the updated route object is the command's payload.
                return route is null ? CommandResult.Fail($"Route '{routeId}' not found") : CommandResult.Ok(route);
            },
        });
        registry.Register(new Command
        {
            Id = "intercom.mute",
            Summary = "Mute or unmute a participant of an intercom channel",
            Module = "intercom",
            Args =
            [
                new CommandArgDef { Key = "channelId", Label = "Channel", Required = true },
                new CommandArgDef { Key = "identity", Label = "Participant", Required = true },
                new CommandArgDef { Key = "muted", Label = "Muted", Type = "boolean", Default = "true" },
            ],
            Handler = async (_, args, ct) =>
            {
                var channelId = args.GetString("channelId");
                var identity = args.GetString("identity");
                if (string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(identity))
                    return CommandResult.Fail("channelId and identity are required");
                // A missing muted argument counts as true, the same as the declared Default
                // "true". So {channelId:"a", identity:"b"} mutes b, and unmuting needs
                // muted=false.
                var muted = args.GetBool("muted", true);
                // A false result becomes a Fail whose verb follows the requested direction, for
                // example "Could not unmute 'b' in channel 'a'".
                return await _intercom.MuteParticipantAsync(channelId, identity, muted, ct)
                    ? CommandResult.Ok(new { channelId, identity, muted })
                    : CommandResult.Fail($"Could not {(muted ? "mute" : "unmute")} '{identity}' in channel '{channelId}'");
            },
        });
        registry.Register(new Command
        {
            Id = "intercom.kick",
            Summary = "Remove a participant from an intercom channel",
            Module = "intercom",
            Args =
            [
                new CommandArgDef { Key = "channelId", Label = "Channel", Required = true },
                new CommandArgDef { Key = "identity", Label = "Participant", Required = true },
            ],
            Handler = async (_, args, ct) =>
            {
                var channelId = args.GetString("channelId");
                var identity = args.GetString("identity");
                if (string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(identity))
                    return CommandResult.Fail("channelId and identity are required");
                // The call reports success as a bool. The Ok payload echoes the channel and
                // identity so the caller can match the result to its request.
                return await _intercom.KickParticipantAsync(channelId, identity, ct)
                    ? CommandResult.Ok(new { channelId, identity })
                    : CommandResult.Fail($"Could not remove '{identity}' from channel '{channelId}'");
            },
        });
        registry.Register(new Command
        {
            Id = "intercom.llm.listen",
            Summary = "Open or close what an intercom LLM participant hears",
            Module = "intercom",
            Args =
            [
                new CommandArgDef { Key = "bindingId", Label = "LLM binding", Required = true },
                new CommandArgDef
                {
                    Key = "action",
                    Label = "Action",
                    Type = "select",
                    Required = true,
                    Options =
                    [
                        new CommandArgOption { Value = LlmListenActions.Enable },
                        new CommandArgOption { Value = LlmListenActions.Disable },
                        new CommandArgOption { Value = LlmListenActions.PtlDown },
                        new CommandArgOption { Value = LlmListenActions.PtlUp },
                    ],
                },
            ],
            Handler = (_, args, _) =>
            {
                // Neither value is checked here. ApplyListen alone decides validity, and its false
                // covers both an unknown binding and an action outside the four declared options.
                var bindingId = args.GetString("bindingId");
                var action = args.GetString("action");
                // ApplyListen runs synchronously, so its result is wrapped in a completed task to
                // fit the async Handler signature.
                return Task.FromResult(_llm.ApplyListen(bindingId, action)
                    ? CommandResult.Ok(new { bindingId, action })
                    : CommandResult.Fail($"Unknown LLM binding '{bindingId}' or listen action '{action}'"));
            },
        });
    }

    /// <summary>The media server started or stopped: <c>intercom.enabled</c>.</summary>
    public void EmitEnabledChanged(bool enabled)
        => Emit("intercom.enabled", new Dictionary<string, object?> { ["enabled"] = enabled });

    /// <summary>A channel was added, changed or removed: <c>intercom.channels</c>.</summary>
    public void EmitChannelsChanged() => Emit("intercom.channels", new Dictionary<string, object?>());

    /// <summary>A route was added, changed or removed: <c>intercom.routes</c>.</summary>
    public void EmitRoutesChanged() => Emit("intercom.routes", new Dictionary<string, object?>());

    /// <summary>An LLM binding was added, changed or removed: <c>intercom.llmBindings</c>.</summary>
    public void EmitLlmBindingsChanged() => Emit("intercom.llmBindings", new Dictionary<string, object?>());

    /// <summary>A participant of a room sent a DTMF tone: <c>intercom.tone</c>.</summary>
    public void EmitToneDetected(string roomName, string identity, DtmfDetection tone)
        => Emit("intercom.tone", new Dictionary<string, object?>
        {
            ["room"] = roomName,
            ["channelId"] = IntercomRoomNames.ChannelIdFromRoom(_intercom.TenantId, roomName),
            ["identity"] = identity,
            ["symbol"] = tone.Symbol.ToString(),
            ["levelDb"] = tone.LevelDb,
        });

    /// <summary>
    /// Fire and forget: the EmitAsync task is discarded, so the Emit methods return at once and a
    /// failure on the bus is not seen here. The channel, route and LLM binding kinds send an empty
    /// dictionary, so a trigger learns only that something changed and must read the current state
    /// itself.
    /// </summary>
    private void Emit(string kind, Dictionary<string, object?> payload) => _ = _events.EmitAsync(kind, payload);
}
