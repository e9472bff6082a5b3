/*
 * Turns a display name into a lowercase slug of ASCII letters, digits and single underscores. Also
 * checks that a slug begins with a letter.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace TelreLia.Core.ScriptData;

public static class ScriptDataSlug
{
    public static string FromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";

        var src = name.Trim().ToLowerInvariant();
        var chars = src.Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '_').ToArray();
        var slug = new string(chars);

        while (slug.Contains("__")) slug = slug.Replace("__", "_");
        slug = slug.Trim('_');
        if (slug.Length == 0) return "";
        // A leading digit fails IsValid, so "9 lives" becomes "c_9_lives".
        if (char.IsAsciiDigit(slug[0])) slug = "c_" + slug;
        return slug;
    }

    public static bool IsValid(string? slug) =>
        !string.IsNullOrWhiteSpace(slug) &&
        Regex.IsMatch(slug, "^[a-z][a-z0-9_]*$");
}
