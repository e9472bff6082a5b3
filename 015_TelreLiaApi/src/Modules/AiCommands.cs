/*
 * Registers five commands under the "ai" module. The llm.* commands delegate to the prompt gateway
 * and the voice.* commands to the voice route control. Each handler reads its arguments by key and
 * turns the service's answer into a CommandResult. Of the five, only llm.send and voice.stop
 * forward the caller's cancellation token to the service.
 */
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;

namespace TelreLia.Api.Modules;

/// <summary>
/// The AI commands: prompting <c>llm</c> endpoints (<c>llm.send</c>, which Lua's <c>show.llm</c>
/// is gated on), aborting and resetting them, and the routes of <c>voice-llm</c> endpoints.
/// </summary>
public static class AiCommands
{
    /// <summary>Registers the <c>llm.*</c> and <c>voice.*</c> commands.</summary>
    public static void Register(ICommandRegistry registry, IAiPromptGateway gateway, IVoiceRouteControl voice)
    {
        // The conversation argument is optional; its tooltip treats an empty value as a one-off
        // prompt with no kept history.
        registry.Register(new Command
        {
            Id = "llm.send",
            Summary = "Send a message to an LLM endpoint and return its reply",
            Module = "ai",
            Args =
            [
                new CommandArgDef { Key = "endpoint", Label = "LLM endpoint", Required = true },
                new CommandArgDef { Key = "message", Required = true },
                new CommandArgDef { Key = "conversation", Tooltip = "Named conversation that keeps its history; empty for a one-off prompt" },
            ],
            Handler = async (_, args, ct) =>
            {
                // The cancellation token is passed through, so cancelling the command also cancels
                // the pending prompt.
                var result = await gateway.PromptAsync(args.GetString("endpoint"), args.GetString("message"),
                    conversation: args.GetString("conversation"), ct: ct);
                // A failed prompt with no error text falls back to "Prompt failed". On success the
                // reply is wrapped in an object with a single text property.
                return result.Ok ? CommandResult.Ok(new { text = result.Text }) : CommandResult.Fail(result.Error ?? "Prompt failed");
            },
        });
        // The handler always returns Ok, even when nothing was aborted; the gateway's return value
        // is reported as the aborted field.
        registry.Register(new Command
        {
            Id = "llm.abort",
            Summary = "Abort the running prompts of an LLM endpoint",
            Module = "ai",
            Args = [new CommandArgDef { Key = "endpoint", Label = "LLM endpoint", Required = true }],
            Handler = (_, args, _) => Task.FromResult(CommandResult.Ok(new { aborted = gateway.Abort(args.GetString("endpoint")) })),
        });
        registry.Register(new Command
        {
            Id = "llm.reset",
            Summary = "Clear a conversation of an LLM endpoint",
            Module = "ai",
            Args =
            [
                new CommandArgDef { Key = "endpoint", Label = "LLM endpoint", Required = true },
                new CommandArgDef { Key = "conversation", Required = true },
            ],
            Handler = (_, args, _) =>
            {
                // The reset's outcome is not checked, so the command reports Ok whether or not the
                // conversation existed.
                gateway.ResetConversation(args.GetString("endpoint"), args.GetString("conversation"));
                return Task.FromResult(CommandResult.Ok());
            },
        });
        // The enabled flag defaults to true both in its definition and in the GetBool fallback. A
        // false return from SetRouteEnabled is always reported as a missing endpoint.
        registry.Register(new Command
        {
            Id = "voice.route",
            Summary = "Turn a route of a voice endpoint on or off",
            Module = "ai",
            Args =
            [
                new CommandArgDef { Key = "endpoint", Label = "Voice endpoint", Required = true },
                new CommandArgDef { Key = "source", Required = true, Tooltip = "mic, rx1, rx2, stationSpeaker, operatorOut, returnBus1 or returnBus2" },
                new CommandArgDef { Key = "enabled", Default = "true" },
            ],
            Handler = (_, args, _) => Task.FromResult(
                voice.SetRouteEnabled(args.GetString("endpoint"), args.GetString("source"), args.GetBool("enabled", true))
                    ? CommandResult.Ok()
                    : CommandResult.Fail($"Voice endpoint '{args.GetString("endpoint")}' not found")),
        });
        // The command is Ok whatever the stop returns; the awaited result is passed on as the
        // stopped field.
        registry.Register(new Command
        {
            Id = "voice.stop",
            Summary = "Stop the running session of a voice endpoint",
            Module = "ai",
            Args = [new CommandArgDef { Key = "endpoint", Label = "Voice endpoint", Required = true }],
            Handler = async (_, args, ct) => CommandResult.Ok(new { stopped = await voice.StopSessionAsync(args.GetString("endpoint"), ct) }),
        });
    }
}
