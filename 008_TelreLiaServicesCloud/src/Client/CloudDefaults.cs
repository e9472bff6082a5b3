using System;

namespace TelreLia.Services.Cloud.Client;

/// <summary>
/// Build-default cloud URL constants. Code that needs a cloud URL must
/// resolve through <see cref="ResolveUrl(string, bool)"/> rather than
/// hardcoding the URL elsewhere.
///
/// Why two layers:
/// - <b>Build default</b> lets a single source build be retargeted by
///   editing ONE file (this one).
/// - <b>appsettings override</b> lets devs point a build at a
///   different cloud without recompiling.
/// - The <see cref="AllowsUrlOverride"/> gate prevents a stale Mongo /
///   appsettings entry from yanking a RELEASE build off <see cref="Url"/>.
/// </summary>
public static class CloudDefaults
{
    /// <summary>Hosted cloud URL used by default.</summary>
    public const string Url = "https://cloud.relay.example";

    /// <summary>
    /// Resolve the URL to use given the operator's saved/configured value.
    /// When overrides are allowed and a value is configured, the trimmed
    /// value wins; everything else returns <see cref="Url"/>.
    ///
    /// <para>This method just answers
    /// "may the override value be considered at all?", not
    /// "is the value sensible?".</para>
    /// </summary>
    public static string ResolveUrl(string? configured, bool allowOverride)
        => allowOverride && !string.IsNullOrWhiteSpace(configured)
                ? configured.Trim()
                : Url;

    /// <summary>
    /// True only when <paramref name="environmentName"/> is Development or
    /// Testing (case-insensitive).
    /// </summary>
    public static bool AllowsUrlOverride(string? environmentName)
        => string.Equals(environmentName, "Development", StringComparison.OrdinalIgnoreCase)
                || string.Equals(environmentName, "Testing", StringComparison.OrdinalIgnoreCase);
}
