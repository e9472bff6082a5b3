using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Endpoints;
using TelreLia.Io.Resolume;
using TelreLia.Scripting;

namespace TelreLia.Api;

/// <summary>
/// While running, follows every <see cref="ResolumeRestEndpoint"/> in the registry and keeps the
/// script actions each live endpoint offers (<c>show.&lt;slug&gt;.triggerColumn(column)</c>, ...).
/// The actions run the shared <c>resolume.{action id}</c> commands that
/// <see cref="Modules.ResolumeModule"/> registers, with the endpoint id as the <c>endpoint</c>
/// argument. <see cref="ActionsChanged"/> carries the id of an endpoint that came or went.
/// </summary>
public sealed class ResolumeCommandCoordinator : EndpointRegistryFollower<ResolumeRestEndpoint>
{
    /// <summary>Provider type under which Resolume endpoints appear as script objects.</summary>
    public const string ProviderType = "resolume-rest";

    /// <summary>
    /// The actions every Resolume endpoint offers as a script object; command id
    /// <c>resolume.{action id}</c>, arguments in the order a script passes them.
    /// </summary>
    public static readonly IReadOnlyList<ScriptObjectAction> Actions =
    [
        new ScriptObjectAction(
            "triggerColumn",
            "triggerColumn",
            "Trigger column",
            "Launches a 1-based composition column.",
            [new ScriptObjectArgument("column", "Column", "number", true, null)]),
        new ScriptObjectAction(
            "triggerClip",
            "triggerClip",
            "Trigger clip",
            "Connects the clip at a layer and clip slot.",
            [
                new ScriptObjectArgument("layer", "Layer", "number", true, null),
                new ScriptObjectArgument("clip", "Clip", "number", true, null),
            ]),
        new ScriptObjectAction(
            "clearClip",
            "clearClip",
            "Clear clip",
            "Takes the clip at a layer and clip slot off-air.",
            [
                new ScriptObjectArgument("layer", "Layer", "number", true, null),
                new ScriptObjectArgument("clip", "Clip", "number", true, null),
            ]),
        new ScriptObjectAction(
            "clearLayer",
            "clearLayer",
            "Clear layer",
            "Takes a layer off-air.",
            [new ScriptObjectArgument("layer", "Layer", "number", true, null)]),
        new ScriptObjectAction(
            "clearComposition",
            "clearComposition",
            "Clear composition",
            "Takes every layer off-air.",
            []),
    ];

    private readonly ConcurrentDictionary<string, ResolumeRestEndpoint> _endpoints = new(StringComparer.Ordinal);
    private readonly ILogger<ResolumeCommandCoordinator> _logger;

    public ResolumeCommandCoordinator(IEndpointRegistry registry, ILogger<ResolumeCommandCoordinator> logger)
        : base(registry)
    {
        _logger = logger;
    }

    /// <summary>Raised with an endpoint's id after its actions appeared or went away.</summary>
    public event EventHandler<string>? ActionsChanged;

    /// <summary>The command id an action runs.</summary>
    public static string CommandId(string actionId) => $"resolume.{actionId}";

    /// <summary>Ids of the Resolume endpoints followed now.</summary>
    public IReadOnlyCollection<string> EndpointIds => _endpoints.Keys.ToList();

    /// <summary>The actions of a followed endpoint; empty for an endpoint not followed.</summary>
    public IReadOnlyList<ScriptObjectAction> GetActions(string endpointId)
        => _endpoints.ContainsKey(endpointId) ? Actions : [];

    protected override IEnumerable<string> AttachedIds => _endpoints.Keys;

    protected override void Attach(ResolumeRestEndpoint endpoint)
    {
        _endpoints[endpoint.Id] = endpoint;
        RaiseChanged(endpoint.Id);
    }

    protected override void Detach(string endpointId)
    {
        if (_endpoints.TryRemove(endpointId, out _)) RaiseChanged(endpointId);
    }

    private void RaiseChanged(string endpointId)
    {
        try { ActionsChanged?.Invoke(this, endpointId); }
        catch (Exception ex) { _logger.LogWarning(ex, "Resolume action change listener failed for endpoint {Id}", endpointId); }
    }
}
