using System.Linq;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Shared context an external intercom engine may need at construction:
/// <see cref="SystemDataDir"/> is the on-disk root and <see cref="DataDirFor"/> gives the
/// per-endpoint state directory below it.
/// </summary>
/// <param name="systemDataDir">The on-disk root every engine's state lives under.</param>
public sealed class WebRtcServerContext(string systemDataDir)
{
    /// <summary>The on-disk root every engine's state lives under.</summary>
    public string SystemDataDir { get; } = systemDataDir;

    /// <summary>The per-endpoint state directory below <see cref="SystemDataDir"/>.</summary>
    public string DataDirFor(string endpointId) =>
        System.IO.Path.Combine(SystemDataDir, Sanitize(endpointId));

    /// <summary>
    /// Maps an endpoint id to a filesystem-safe directory name — allowed characters are
    /// letters, digits, and hyphen/underscore; anything else drops, and an empty result
    /// falls back to <c>endpoint</c>.
    /// </summary>
    private static string Sanitize(string id)
    {
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII, so ids such as
        // "Bühne-2" keep their accented letters. Dots and slashes always drop, so "a/../b" becomes
        // "ab" and can never leave SystemDataDir.
        char[] kept = [.. id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_')];
        // Distinct ids can collapse to one folder: "a.b" and "ab" both give "ab", and "!!" and ""
        // both give "endpoint".
        return kept.Length == 0 ? "endpoint" : new string(kept);
    }
}
