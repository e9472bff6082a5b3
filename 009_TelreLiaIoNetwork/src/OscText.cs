/*
 * Turns arbitrary text into printable ASCII for OSC string arguments; OscMessage applies it before
 * writing each string or text-form argument. Normalize first runs RepairCommonMojibake, then maps
 * typographic punctuation to ASCII, decomposes accented letters and drops their combining marks,
 * and collapses each run of other characters into one space.
 */
using System.Globalization;
using System.Text;

namespace TelreLia.Io.Network;

/// <summary>
/// Utilities for converting UI text to reasonably legible OSC string payloads.
/// </summary>
public static class OscText
{
    /// <summary>
    /// Converts text to an ASCII-only OSC-safe string, preserving words where possible.
    /// </summary>
    public static string Normalize(string value)
    {
        var repaired = RepairCommonMojibake(value);
        // FormD has to run last so that a letter such as é splits into e plus a combining mark,
        // which the loop then discards.
        var asciiFriendly = repaired
            .Replace('‘', '\'')
            .Replace('’', '\'')
            .Replace('‛', '\'')
            .Replace('ʼ', '\'')
            .Replace('“', '"')
            .Replace('”', '"')
            .Replace('„', '"')
            .Replace('‟', '"')
            .Replace('–', '-')
            .Replace('—', '-')
            .Replace("…", "...")
            .Replace('\u00A0', ' ')
            .Normalize(NormalizationForm.FormD);

        var builder = new StringBuilder(asciiFriendly.Length);
        bool pendingSpace = false;

        foreach (var ch in asciiFriendly)
        {
            if (ch is >= ' ' and <= '~')
            {
                // A pending space is written only before a later printable character, so leading
                // and trailing replacements disappear and an existing space is not doubled; "a\tb"
                // becomes "a b".
                if (pendingSpace && builder.Length > 0 && builder[^1] != ' ')
                    builder.Append(' ');

                builder.Append(ch);
                pendingSpace = false;
                continue;
            }

            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;

            pendingSpace = true;
        }

        return builder.ToString();
    }

    private static string RepairCommonMojibake(string value)
    {
        value = value
            .Replace("â€˜", "'")
            .Replace("â€™", "'")
            .Replace("â€œ", "\"")
            .Replace("â€\u009D", "\"")
            .Replace("â€\u009D", "\"")
            .Replace("â€“", "-")
            .Replace("â€”", "-")
            .Replace("â€¦", "...")
            .Replace("Â\u00A0", " ");

        // The rebuild is skipped when neither of the lead characters the loop looks for is
        // present.
        if (!value.Contains('Ã') && !value.Contains('Â'))
            return value;

        var builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // A lead character U+00C2 or U+00C3 followed by one in U+0080–U+00BF is read as a
            // two-byte UTF-8 sequence, so the pair becomes one character in U+0080–U+00FF.
            if ((value[i] is '\xC2' or '\xC3') && i + 1 < value.Length && value[i + 1] is >= '\x80' and <= '\xBF')
            {
                var bytes = new[] { (byte)value[i], (byte)value[i + 1] };
                builder.Append(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                    .GetString(bytes));
                i++;
                continue;
            }

            builder.Append(value[i]);
        }

        return builder.ToString();
    }
}
