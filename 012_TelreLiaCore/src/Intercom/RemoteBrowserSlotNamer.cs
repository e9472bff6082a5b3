using System.Globalization;
using System.Text.RegularExpressions;

namespace TelreLia.Core.Intercom;

public static partial class RemoteBrowserSlotNamer
{
    /// <summary>
    /// The lazy first group leaves every trailing digit to group 2, so "a10" splits into "a" and
    /// "10".
    /// </summary>
    [GeneratedRegex(@"^(.*?)(\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingInteger();

    /// <summary>
    /// Next display name when duplicating a remote browser slot: increment the
    /// slot's existing trailing integer (e.g. "test3" → "test4", "test4" → "test5").
    /// If all existing numeric suffixes in that family are taken, keep counting up.
    /// When the name has no trailing integer, use "Name 2" (then 3, 4…).
    /// </summary>
    public static string NextUnusedName(string? sourceName, IEnumerable<string> existingNames)
    {
        // Case-insensitive, so "Test4" blocks "test4".
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in existingNames)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                occupied.Add(name.Trim());
            }
        }

        // A blank source name falls back to a fixed base, which then gets " 2".
        var source = string.IsNullOrWhiteSpace(sourceName)
            ? "Remote Slot"
            : sourceName.Trim();

        var trailing = TrailingInteger().Match(source);
        string prefix;
        long startN;
        int pad;

        // Parsing is limited to plain digits; an over-long run of digits fails to parse and is
        // treated as having no number.
        if (trailing.Success
            && long.TryParse(trailing.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var existingN)
            && existingN < long.MaxValue)
        {
            prefix = trailing.Groups[1].Value;
            startN = existingN + 1;
            // The digit width is kept, so "cam07" becomes "cam08", while "cam99" still grows to
            // "cam100".
            pad = trailing.Groups[2].Value.Length;
        }
        else
        {
            prefix = source + " ";
            startN = 2;
            pad = 1;
        }

        const int maxAttempts = 10_000;
        for (var i = 0L; i < maxAttempts; i++)
        {
            var n = startN + i;
            // Guards overflow past long.MaxValue during the search.
            if (n <= 0)
            {
                break;
            }

            var candidate = prefix + n.ToString(CultureInfo.InvariantCulture).PadLeft(pad, '0');
            if (!occupied.Contains(candidate))
            {
                return candidate;
            }
        }

        // When the search runs out, a random 6-hex-character suffix still yields a name.
        return prefix.TrimEnd() + " " + Guid.NewGuid().ToString("N")[..6];
    }
}
