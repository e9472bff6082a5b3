/*
 * Checks a parsed plugin manifest against fixed vocabularies and id patterns and returns a list of
 * problem messages rather than stopping at the first. Validate runs top to bottom over identity
 * fields, capabilities, the server-version gate, member ids, pages, config schemas, the optional
 * interactive block and endpoints, appending to one shared error list. ValidateInteractive and
 * ValidateMemberIds write into that same list, and ValidateInteractive also reads the manifest's
 * events to check trigger references. SemVer separately compares version strings part by part,
 * ranking a release above its own prerelease.
 */
using System.Text.RegularExpressions;
using TelreLia.Core.Endpoints;

namespace TelreLia.Plugins;

/// <summary>
/// Validates a parsed <see cref="PluginManifest"/>, collecting every problem into a
/// list rather than throwing on the first. Also holds the contract vocabularies
/// (capabilities, field/options types).
/// </summary>
public static class PluginManifestValidator
{
    /// <summary>
    /// The version of this server host, resolved once from the assembly. Used for the
    /// manifest <c>minServerVersion</c> gate.
    /// </summary>
    public static Version ServerVersion { get; } =
        typeof(PluginManifestValidator).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>Lowercase reverse-DNS plugin ids, e.g. <c>com.example.device</c>.</summary>
    private static readonly Regex IdPattern = new("^[a-z0-9]+([.\\-][a-z0-9]+)*$", RegexOptions.Compiled);

    /// <summary>Loose semver: <c>1.0.0</c>, <c>1.0.0-beta</c>, <c>1.0.0+build</c>.</summary>
    private static readonly Regex VersionPattern = new(
        @"^\d+\.\d+\.\d+(-[0-9A-Za-z.\-]+)?(\+[0-9A-Za-z.\-]+)?$", RegexOptions.Compiled);

    /// <summary>Function/variable/page ids: <c>[a-z0-9_-]</c>.</summary>
    private static readonly Regex MemberIdPattern = new("^[a-z0-9_\\-]+$", RegexOptions.Compiled);

    /// <summary>
    /// The whitespace test runs first so a null id returns false instead of reaching Regex.IsMatch.
    /// The pattern needs at least one character, so an empty id fails either way.
    /// </summary>
    public static bool IsValidMemberId(string id) =>
        !string.IsNullOrWhiteSpace(id) && MemberIdPattern.IsMatch(id);

    /// <summary>
    /// Ordinal comparison makes every vocabulary here case-sensitive, so "TCP" is reported as an
    /// unknown capability.
    /// </summary>
    private static readonly HashSet<string> KnownCapabilities =
        new(StringComparer.Ordinal) { "tcp", "udp", "http" };

    /// <summary>
    /// Used for both the top-level configSchema and each endpoint's configSchema, so both accept
    /// exactly the same field types.
    /// </summary>
    private static readonly HashSet<string> KnownFieldTypes =
        new(StringComparer.Ordinal) { "text", "number", "ip", "toggle", "select", "password", "checkbox-list" };

    private static readonly HashSet<string> KnownOptionsSources =
        new(StringComparer.Ordinal) { "network-interfaces", "scripts" };

    /// <summary>
    /// Interactive setup-field types: the basic scalar types plus the interactive-only
    /// <c>list</c> (repeatable sub-form rows) and the two custom types for audio outputs
    /// and network storage.
    /// </summary>
    private static readonly HashSet<string> KnownInteractiveFieldTypes =
        new(StringComparer.Ordinal) { "text", "number", "toggle", "select", "list", "audioOutputs", "networkStorage" };

    /// <summary>List-item sub-field types. Excludes the nested
    /// custom types — rows are flat scalar forms.</summary>
    private static readonly HashSet<string> KnownInteractiveItemFieldTypes =
        new(StringComparer.Ordinal) { "text", "number", "toggle", "select" };

    /// <summary>
    /// Validates the manifest, returning every problem found (empty when valid).
    /// Performs schema, vocabulary and referential-integrity checks.
    /// </summary>
    public static List<string> Validate(PluginManifest manifest)
    {
        // Every check below only appends to this list, so one call reports all problems at once
        // and callers treat an empty list as valid.
        var errors = new List<string>();

        // The else-if keeps a blank id to a single "required" message instead of also reporting a
        // pattern failure.
        if (string.IsNullOrWhiteSpace(manifest.Id))
            errors.Add("manifest 'id' is required");
        else if (!IdPattern.IsMatch(manifest.Id))
            errors.Add($"manifest 'id' '{manifest.Id}' is invalid (lowercase reverse-DNS: [a-z0-9.-], e.g. com.example.device)");

        if (string.IsNullOrWhiteSpace(manifest.Name))
            errors.Add("manifest 'name' is required");

        // The pattern needs all three numeric parts, so "1.0" is rejected, while "1.0.0-beta" and
        // "1.0.0+build" pass.
        if (string.IsNullOrWhiteSpace(manifest.Version))
            errors.Add("manifest 'version' is required");
        else if (!VersionPattern.IsMatch(manifest.Version))
            errors.Add($"manifest 'version' '{manifest.Version}' is not valid semver (expected major.minor.patch)");

        // The suffix test ignores case, so "main.LUA" is accepted.
        if (string.IsNullOrWhiteSpace(manifest.Entry))
            errors.Add("manifest 'entry' is required");
        else if (!manifest.Entry.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
            errors.Add($"manifest 'entry' '{manifest.Entry}' must be a .lua file");

        // The slug is optional; it is checked only when present, and any non-null result from
        // ScriptSlug.Validate is reported with a field prefix.
        if (!string.IsNullOrWhiteSpace(manifest.DefaultScriptSlug))
        {
            var slugError = Core.Endpoints.ScriptSlug.Validate(manifest.DefaultScriptSlug);
            if (slugError is not null)
                errors.Add($"manifest 'defaultScriptSlug': {slugError}");
        }

        // Each unknown entry gets its own message; repeated known capabilities are not reported.
        foreach (var capability in manifest.Capabilities)
        {
            if (!KnownCapabilities.Contains(capability))
                errors.Add($"unknown capability '{capability}' (allowed: tcp, udp, http)");
        }

        if (manifest.MinServerVersion is { } minServer && !string.IsNullOrWhiteSpace(minServer))
        {
            if (!TryParseNumericVersion(minServer, out var needed))
                errors.Add($"manifest 'minServerVersion' '{minServer}' is not a valid version");
            else if (needed > ServerVersion)
                errors.Add($"plugin requires server version {minServer} or newer (this server is {ServerVersion})");
        }

        // Each kind gets its own set in ValidateMemberIds, so an action and a getter may share an
        // id without a duplicate error.
        ValidateMemberIds(errors, "action", manifest.Actions.Select(a => a.Id));
        ValidateMemberIds(errors, "getter", manifest.Getters.Select(g => g.Id));
        ValidateMemberIds(errors, "event", manifest.Events.Select(e => e.Id));
        ValidateMemberIds(errors, "variable", manifest.Variables.Select(v => v.Id));

        foreach (var getter in manifest.Getters)
        {
            // Only the presence of variableId is checked here, not whether it matches a declared
            // variable id.
            if (string.IsNullOrWhiteSpace(getter.VariableId))
                errors.Add($"getter '{getter.Id}' is missing variableId");
        }

        // Page ids are checked only for emptiness and uniqueness, not against the member-id
        // pattern.
        var pageIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var page in manifest.Pages)
        {
            if (string.IsNullOrWhiteSpace(page.Id))
                errors.Add("page with empty 'id'");
            else if (!pageIds.Add(page.Id))
                errors.Add($"duplicate page id '{page.Id}'");
        }

        foreach (var field in manifest.ConfigSchema)
        {
            // Keys are not deduplicated here, and the type check below still runs when the key is
            // empty.
            if (string.IsNullOrWhiteSpace(field.Key))
                errors.Add("configSchema field with empty 'key'");
            if (!KnownFieldTypes.Contains(field.Type))
                errors.Add($"configSchema field '{field.Key}' has unknown type '{field.Type}' " +
                           "(allowed: text, number, ip, toggle, select, password, checkbox-list)");
            // A null optionsSource is allowed and skipped; only a supplied, unrecognised source is
            // reported.
            if (field.OptionsSource is { } source && !KnownOptionsSources.Contains(source))
                errors.Add($"configSchema field '{field.Key}' has unknown optionsSource '{source}' " +
                           "(allowed: network-interfaces, scripts)");
        }

        // The interactive block is optional, so a manifest without one skips all surface, setup,
        // state and trigger checks.
        if (manifest.Interactive is { } interactive)
            ValidateInteractive(errors, manifest, interactive);

        var endpointIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var endpoint in manifest.Endpoints)
        {
            // Endpoint ids follow the member-id rules but use their own set, separate from action,
            // getter, event and variable ids.
            if (string.IsNullOrWhiteSpace(endpoint.Id) || !MemberIdPattern.IsMatch(endpoint.Id))
                errors.Add($"endpoint id '{endpoint.Id}' is invalid (allowed: [a-z0-9_-])");
            else if (!endpointIds.Add(endpoint.Id))
                errors.Add($"duplicate endpoint id '{endpoint.Id}'");

            // Parsing ignores case, so "tcp" matches whichever casing the EndpointKind member
            // uses; the parsed value is discarded because only validity matters here.
            if (!Enum.TryParse<EndpointKind>(endpoint.Kind, true, out _))
                errors.Add($"endpoint '{endpoint.Id}' kind '{endpoint.Kind}' is not a valid endpoint kind");
            if (!Enum.TryParse<EndpointDirection>(endpoint.Direction, true, out _))
                errors.Add($"endpoint '{endpoint.Id}' direction '{endpoint.Direction}' is not a valid endpoint direction");

            // These checks mirror the top-level configSchema checks, with the endpoint id added to
            // each message.
            foreach (var field in endpoint.ConfigSchema)
            {
                if (string.IsNullOrWhiteSpace(field.Key))
                    errors.Add($"endpoint '{endpoint.Id}' configSchema field with empty 'key'");
                if (!KnownFieldTypes.Contains(field.Type))
                    errors.Add($"endpoint '{endpoint.Id}' configSchema field '{field.Key}' has unknown type '{field.Type}' " +
                               "(allowed: text, number, ip, toggle, select, password, checkbox-list)");
                if (field.OptionsSource is { } source && !KnownOptionsSources.Contains(source))
                    errors.Add($"endpoint '{endpoint.Id}' configSchema field '{field.Key}' has unknown optionsSource '{source}' " +
                               "(allowed: network-interfaces, scripts)");
            }
        }

        return errors;
    }

    private static void ValidateInteractive(List<string> errors, PluginManifest manifest, PluginInteractiveDef interactive)
    {
        // An empty interactive block is reported, but checking continues so any setup, state and
        // trigger errors still surface.
        if (interactive.Displays.Count == 0 && interactive.Admins.Count == 0)
            errors.Add("interactive requires at least one display or admin surface");

        // Display and admin surfaces share one namespace, so their ids must be unique
        // across both lists.
        var interactiveIds = new HashSet<string>(StringComparer.Ordinal);
        // Each surface is paired with a "display" or "admin" label for its messages; displays come
        // first, so a clash is reported on the admin entry.
        foreach (var (surface, kind) in interactive.Displays.Select(s => (s, "display"))
                     .Concat(interactive.Admins.Select(s => (s, "admin"))))
        {
            if (!IsValidMemberId(surface.Id))
                errors.Add($"interactive {kind} id '{surface.Id}' is invalid (allowed: [a-z0-9_-])");
            else if (!interactiveIds.Add(surface.Id))
                errors.Add($"duplicate interactive surface id '{surface.Id}' (display and admin ids share one namespace)");

            // Either ".html" or ".htm" is accepted, in any letter case.
            if (string.IsNullOrWhiteSpace(surface.Entry))
                errors.Add($"interactive {kind} '{surface.Id}' is missing an 'entry' HTML file");
            else if (!surface.Entry.EndsWith(".html", StringComparison.OrdinalIgnoreCase) &&
                     !surface.Entry.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                errors.Add($"interactive {kind} '{surface.Id}' entry '{surface.Entry}' must be an .html file");
        }

        var setupKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in interactive.SetupSchema)
        {
            if (string.IsNullOrWhiteSpace(field.Key))
                errors.Add("interactive setupSchema field with empty 'key'");
            else if (!setupKeys.Add(field.Key))
                errors.Add($"duplicate interactive setupSchema key '{field.Key}'");

            if (!KnownInteractiveFieldTypes.Contains(field.Type))
                errors.Add($"interactive setupSchema field '{field.Key}' has unknown type '{field.Type}' " +
                           "(allowed: text, number, toggle, select, list, audioOutputs, networkStorage)");

            // A list field with null itemFields passes without error; only supplied item fields
            // are checked.
            if (field.Type == "list" && field.ItemFields is { } items)
            {
                // Item keys are scoped per list field, so two different list fields may reuse the
                // same item key.
                var itemKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in items)
                {
                    // The reserved-key branch comes before the set add, so "id" and "enabled"
                    // never enter itemKeys and get only the collision message.
                    if (string.IsNullOrWhiteSpace(item.Key))
                        errors.Add($"interactive list field '{field.Key}' has an item field with empty 'key'");
                    else if (item.Key is "id" or "enabled")
                        errors.Add($"interactive list field '{field.Key}' item field '{item.Key}' " +
                                   "collides with the implicit id/enabled members");
                    else if (!itemKeys.Add(item.Key))
                        errors.Add($"interactive list field '{field.Key}' has duplicate item key '{item.Key}'");

                    // The type check runs even when the item key was rejected, so one bad item can
                    // produce two messages.
                    if (!KnownInteractiveItemFieldTypes.Contains(item.Type))
                        errors.Add($"interactive list field '{field.Key}' item '{item.Key}' has unknown type " +
                                   $"'{item.Type}' (allowed: text, number, toggle, select)");
                }
            }
            // Conversely, itemFields only means anything on a list field — a scalar or
            // custom field carrying it is an authoring slip worth surfacing.
            else if (field.Type != "list" && field.ItemFields is { Count: > 0 })
            {
                // An empty itemFields on a non-list field is tolerated; only a non-empty one
                // reaches this error.
                errors.Add($"interactive setupSchema field '{field.Key}' declares itemFields but is not a list");
            }
        }

        var stateKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var state in interactive.State)
        {
            if (string.IsNullOrWhiteSpace(state.Key))
                errors.Add("interactive state entry with empty 'key'");
            else if (!stateKeys.Add(state.Key))
                errors.Add($"duplicate interactive state key '{state.Key}'");
        }

        // Built from every declared event id, including ids that failed validation, so a trigger
        // naming such an event is not reported here. Matching is exact and case-sensitive.
        var declaredEvents = new HashSet<string>(manifest.Events.Select(e => e.Id), StringComparer.Ordinal);
        foreach (var trigger in interactive.DefaultTriggers)
        {
            if (string.IsNullOrWhiteSpace(trigger.Event))
                errors.Add("interactive defaultTriggers entry with empty 'event'");
            else if (!declaredEvents.Contains(trigger.Event))
                errors.Add($"interactive defaultTriggers references undeclared event '{trigger.Event}'");
        }
    }

    /// <summary>
    /// Shared by actions, getters, events and variables; the label only changes the message text.
    /// </summary>
    private static void ValidateMemberIds(List<string> errors, string what, IEnumerable<string> ids)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            // Invalid ids are never added to the set, so an invalid id that repeats is reported as
            // invalid each time and never as a duplicate.
            if (string.IsNullOrWhiteSpace(id) || !MemberIdPattern.IsMatch(id))
                errors.Add($"{what} id '{id}' is invalid (allowed: [a-z0-9_-])");
            else if (!seen.Add(id))
                errors.Add($"duplicate {what} id '{id}'");
        }
    }

    /// <summary>Parses <c>1.2.3</c>/<c>1.2</c> ignoring prerelease suffixes, for the min-version gate.</summary>
    private static bool TryParseNumericVersion(string semver, out Version version)
    {
        // Keeps only the text before the first '-' or '+', so "1.4.0-beta+7" becomes "1.4.0".
        var core = semver.Split('-', '+')[0];
        if (core.Count(c => c == '.') == 0) core += ".0";
        // On failure the out value is null, and callers read it only when this returns true.
        return Version.TryParse(core, out version!);
    }
}
