/*
 * Builds the objects scripts address by slug from two sources on every call: first the endpoints
 * in the registry, then the switchable frames in their store. Each endpoint takes its slug from
 * its config or, for a plugin, from the manifest default, and is dropped without one. The rest are
 * mapped by kind: plugins from their manifest plus run-time data, Resolume endpoints from the
 * coordinator's action list, llm endpoints with no actions. Frames with a slug all share the frame
 * coordinator's static action list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TelreLia.Core.Endpoints;
using TelreLia.Plugins;
using TelreLia.Scripting;

namespace TelreLia.Api.Scripting;

/// <summary>
/// The objects scripts reach as <c>show.&lt;slug&gt;</c>: every registry endpoint with a script
/// slug (its <c>scriptSlug</c> setting, for a plugin else the manifest's default slug) and every
/// switchable frame with a slug. Plugins bring their manifest and run-time actions, getters,
/// variables and script members; Resolume endpoints the coordinator's actions; LLM endpoints
/// nothing (the script host gives them prompt/abort/reset).
/// </summary>
public sealed partial class ScriptObjectCatalog : IScriptObjectCatalog
{
    private readonly IEndpointRegistry _endpoints;
    private readonly ResolumeCommandCoordinator _resolume;
    private readonly SwitchableFrameStore _frames;

    public ScriptObjectCatalog(IEndpointRegistry endpoints, ResolumeCommandCoordinator resolume, SwitchableFrameStore frames)
    {
        _endpoints = endpoints;
        _resolume = resolume;
        _frames = frames;
    }

    /// <summary>
    /// An endpoint that is not a plugin and whose provider type is neither Resolume's nor llm is
    /// skipped, even when it has a slug.
    /// </summary>
    public async Task<IReadOnlyList<ScriptObjectDefinition>> GetObjectsAsync(CancellationToken ct = default)
    {
        var objects = new List<ScriptObjectDefinition>();
        foreach (var endpoint in _endpoints.GetAll())
        {
            var slug = SlugOf(endpoint);
            // A missing, empty or whitespace slug means scripts cannot reach the endpoint.
            if (string.IsNullOrWhiteSpace(slug)) continue;
            if (endpoint is PluginEndpoint plugin)
            {
                objects.Add(FromPlugin(slug, plugin));
            }
            else if (string.Equals(endpoint.ProviderType, ResolumeCommandCoordinator.ProviderType, StringComparison.OrdinalIgnoreCase))
            {
                objects.Add(new ScriptObjectDefinition(slug, endpoint.Id, endpoint.Name, endpoint.ProviderType, false,
                    _resolume.GetActions(endpoint.Id), [], []));
            }
            else if (string.Equals(endpoint.ProviderType, "llm", StringComparison.OrdinalIgnoreCase))
            {
                objects.Add(new ScriptObjectDefinition(slug, endpoint.Id, endpoint.Name, endpoint.ProviderType, false, [], [], []));
            }
        }

        foreach (var frame in await _frames.GetAllAsync())
        {
            if (string.IsNullOrWhiteSpace(frame.Slug)) continue;
            objects.Add(new ScriptObjectDefinition(frame.Slug, frame.Id, frame.Name,
                SwitchableFrameCommandCoordinator.ProviderType, false, SwitchableFrameCommandCoordinator.Actions, [], []));
        }

        return objects;
    }

    private static string? SlugOf(IShowEndpoint endpoint)
    {
        // A JSON config value counts only when it is a JSON string, so a JSON number or object
        // gives null rather than its text. Any other value uses ToString. Example: "deck" as a
        // JsonElement string gives deck, while 5 as a JsonElement gives null.
        var configured = endpoint.Config.TryGetValue(ScriptSlug.PropertyName, out var value)
            ? value switch
            {
                JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
                JsonElement => null,
                _ => value?.ToString(),
            }
            : null;
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        // The manifest default applies only when the configured value is missing or blank.
        return endpoint is PluginEndpoint plugin ? plugin.Manifest.DefaultScriptSlug : null;
    }

    private static ScriptObjectDefinition FromPlugin(string slug, PluginEndpoint plugin)
    {
        var manifest = plugin.Manifest;
        // Manifest actions come before run-time ones. An empty action label falls back to the id,
        // and an empty argument label falls back to the key.
        var actions = manifest.Actions.Concat(plugin.DynamicActions)
            .Select(a => new ScriptObjectAction(a.Id, MethodName(a.Id),
                string.IsNullOrWhiteSpace(a.Label) ? a.Id : a.Label,
                a.Description ?? "",
                a.Args.Select(f => new ScriptObjectArgument(f.Key, string.IsNullOrWhiteSpace(f.Label) ? f.Key : f.Label,
                    f.Type, f.Required, f.DefaultAsString)).ToList()))
            .ToList();
        // Each {name} placeholder in the getter's variable id becomes a required text argument
        // named after it; "input.{index}" yields one argument, index.
        var getters = manifest.Getters
            .Select(g => new ScriptObjectGetter(g.Id, MethodName(g.Id), g.Id, "", g.VariableId,
                Placeholder().Matches(g.VariableId)
                    .Select(m => new ScriptObjectArgument(m.Groups[1].Value, m.Groups[1].Value, "text", true, null))
                    .ToList()))
            .ToList();
        // A declared variable with no current value in the plugin gets a null value.
        var properties = manifest.Variables
            .Select(v => new ScriptObjectProperty(v.Id, v.Id, "variable",
                plugin.Variables.TryGetValue(v.Id, out var current) ? current! : null!))
            .ToList();
        var members = plugin.ScriptMembers.Select(ToMember).ToList();
        // The boolean argument here is true only when the plugin has script members.
        return new ScriptObjectDefinition(slug, plugin.Id, plugin.Name, plugin.ProviderType, members.Count > 0,
            actions, getters, properties, members);
    }

    /// <summary>
    /// Children are converted recursively, and bound argument keys are matched without regard to
    /// case.
    /// </summary>
    private static ScriptObjectMember ToMember(PluginScriptMember member) => new(
        member.Id,
        member.Kind,
        member.Label,
        member.Detail,
        member.Documentation,
        member.Aliases,
        member.ActionId,
        member.BoundArgs.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.OrdinalIgnoreCase),
        member.Value,
        member.Children.Select(ToMember).ToList());

    /// <summary>
    /// The Lua method name of an action or getter id: words split at anything but letters and
    /// digits, joined in camelCase ("set-aux-source" and "set_aux_source" give "setAuxSource").
    /// </summary>
    private static string MethodName(string id)
    {
        var words = NonWord().Split(id).Where(w => w.Length > 0).ToArray();
        // An id made only of separators, such as "--", is returned unchanged.
        if (words.Length == 0) return id;
        // Only the first letter of each word changes case and the rest is kept, so "SET_AUX" gives
        // "sETAUX".
        return char.ToLowerInvariant(words[0][0]) + words[0][1..]
            + string.Concat(words.Skip(1).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// Group 1 holds the text between a pair of braces that contains no brace itself.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"[^A-Za-z0-9]+")]
    private static partial Regex NonWord();
}
