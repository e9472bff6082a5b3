/*
 * Registers one command per Resolume action, and every Resolume endpoint shares that command. The
 * target endpoint is chosen at call time from the endpoint argument, or arg0 when that is absent.
 * Register builds each command's argument list from the action's integer argument names. Its
 * handler resolves the endpoint and reads each integer by name or from arg{i+1}. It then runs the
 * action's delegate against the endpoint. Exceptions other than cancellation become a failed
 * result that names the endpoint's host and REST port.
 */
using TelreLia.Core.Commands;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Resolume;

namespace TelreLia.Api.Modules;

/// <summary>
/// The Resolume commands (<c>resolume.{action}</c>), one per action and shared by every
/// Resolume endpoint: the target endpoint's id travels in the <c>endpoint</c> argument (scripts
/// set it; OSC sends it as <c>arg0</c>, followed by the action's own arguments).
/// </summary>
public sealed class ResolumeModule
{
    private readonly IEndpointRegistry _endpoints;

    public ResolumeModule(IEndpointRegistry endpoints)
    {
        _endpoints = endpoints;
    }

    /// <summary>Registers the Resolume commands in <paramref name="registry"/>.</summary>
    public void RegisterCommands(ICommandRegistry registry)
    {
        // Each entry lists its integer arguments in the order the delegate reads them. For
        // example, triggerClip with layer 2 and clip 5 calls TriggerClipAsync(2, 5).
        Register(registry, "triggerColumn", "Launch a 1-based Resolume column", ["column"],
            (endpoint, values, ct) => endpoint.TriggerColumnAsync(values[0], ct));
        Register(registry, "triggerClip", "Connect a Resolume clip", ["layer", "clip"],
            (endpoint, values, ct) => endpoint.TriggerClipAsync(values[0], values[1], ct));
        Register(registry, "clearClip", "Take a Resolume clip off-air", ["layer", "clip"],
            (endpoint, values, ct) => endpoint.ClearClipAsync(values[0], values[1], ct));
        Register(registry, "clearLayer", "Take a Resolume layer off-air", ["layer"],
            (endpoint, values, ct) => endpoint.ClearLayerAsync(values[0], ct));
        Register(registry, "clearComposition", "Take every Resolume layer off-air", [],
            (endpoint, _, ct) => endpoint.ClearCompositionAsync(ct));
    }

    /// <summary>
    /// The command id comes from ResolumeCommandCoordinator.CommandId for the action.
    /// </summary>
    private void Register(ICommandRegistry registry, string action, string summary, string[] numberArgs,
        Func<ResolumeRestEndpoint, int[], CancellationToken, Task> run)
    {
        // Each integer argument is labelled with its first letter upper-cased, so "layer" becomes
        // "Layer". Every integer argument is a required number.
        registry.Register(new Command
        {
            Id = ResolumeCommandCoordinator.CommandId(action),
            Summary = summary,
            Module = "resolume",
            Args =
            [
                new CommandArgDef { Key = "endpoint", Label = "Resolume endpoint", Required = true, OptionsSource = "endpoints" },
                .. numberArgs.Select(key => new CommandArgDef
                {
                    Key = key,
                    Label = char.ToUpperInvariant(key[0]) + key[1..],
                    Type = "number",
                    Required = true,
                }),
            ],
            Handler = async (_, args, ct) =>
            {
                // The endpoint id is read by name, or from arg0 for positional callers. Anything
                // that is not a Resolume REST endpoint is reported as not found.
                var endpointId = args.GetString(ArgKey(args, "endpoint", 0));
                if (_endpoints.GetById(endpointId) is not ResolumeRestEndpoint endpoint)
                    return CommandResult.Fail($"Resolume endpoint '{endpointId}' not found");

                // Positional integers start at arg1 because arg0 holds the endpoint. For example,
                // OSC args "ep", 3, 7 give layer 3 and clip 7.
                var values = new int[numberArgs.Length];
                for (var i = 0; i < numberArgs.Length; i++)
                {
                    var name = ArgKey(args, numberArgs[i], i + 1);
                    // A missing or null argument, or one reading as the int.MinValue sentinel,
                    // stops the command before anything is sent to Resolume.
                    var value = args.TryGetValue(name, out var raw) && raw is not null ? args.Get(name, int.MinValue) : int.MinValue;
                    if (value == int.MinValue) return CommandResult.Fail($"{numberArgs[i]} is required");
                    values[i] = value;
                }

                try
                {
                    // Cancellation is excluded from the catch, so it propagates to the caller
                    // instead of becoming a failed result.
                    await run(endpoint, values, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The failure message names the endpoint's host and REST port alongside the
                    // exception message.
                    return CommandResult.Fail($"Resolume at {endpoint.Host}:{endpoint.RestPort}: {ex.Message}");
                }
                // On success the action name and its arguments are echoed, with the arguments as a
                // name-to-value dictionary such as {layer: 2, clip: 5}.
                return CommandResult.Ok(new
                {
                    endpoint = endpoint.Id,
                    action,
                    args = numberArgs.Zip(values).ToDictionary(p => p.First, p => p.Second),
                });
            },
        });
    }

    /// <summary>The argument named <paramref name="key"/>, else the positional <c>arg{index}</c>.</summary>
    private static string ArgKey(Dictionary<string, object> args, string key, int index)
        => args.TryGetValue(key, out var named) && named is not null ? key : $"arg{index}";
}
