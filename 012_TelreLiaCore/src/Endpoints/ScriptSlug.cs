using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelreLia.Core.Endpoints;

/// <summary>
/// Validates and enforces the reserved surface for the URL-safe slug that exposes
/// a CasparCG template to scripts as <c>ct.&lt;slug&gt;</c>. The same slug becomes
/// the OSC sub-path, so it must satisfy both identifier conventions
/// (lowercase-leading) and OSC address-component rules (no slashes).
/// </summary>
public static partial class ScriptSlug
{
    /// <summary>
    /// Endpoint-config property key under which providers persist the slug for an
    /// endpoint.
    /// </summary>
    public const string PropertyName = "scriptSlug";

    /// <summary>
    /// Slugs that shadow a static OSC route or a top-level Lua global and therefore
    /// cannot be used as a template slug. Comparison is case-insensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> Reserved = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        // OSC static routes
        "log", "sleep", "command", "command_result",
        "plugin", "llm", "scripting", "scripts",
        "dmx", "audio", "timecode", "intercom", "osc",
        "browser_sensor", "scriptData", "endpoints", "processors"
    };

    /// <summary>
    /// First character a-z, then a-z, 0-9 or underscore: "cam_1" passes, while "Cam1", "1cam" and
    /// "cam-1" fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    /// <summary>
    /// Returns <c>true</c> if value is non-empty and matches the slug regex.
    /// The regex check uses an invariant-culture match.
    /// </summary>
    public static bool IsValid(string? value)
    {
        // Guards the regex call, which cannot take null, so blank slugs are never valid.
        if (string.IsNullOrWhiteSpace(value)) return false;
        return Pattern().IsMatch(value);
    }

    /// <summary>
    /// Returns <c>null</c> if value is valid, otherwise a human-readable reason.
    /// </summary>
    public static string? Validate(string? value)
    {
        // Blank means no slug is set, so it is accepted here even though IsValid rejects it.
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!IsValid(value)) return "Script slug must start with a lowercase letter and contain only lowercase letters, digits, and underscores.";
        // Reached only for well-formed slugs. The set ignores case, so "scriptdata" is rejected
        // too.
        if (Reserved.Contains(value)) return $"Script slug '{value}' is reserved by the show API.";
        return null;
    }
}
