using System.Text.RegularExpressions;

namespace TelreLia.Core.Commands;

public static class CommandArgDisplay
{
    /// <summary>
    /// Matches a trailing " UUID" or " UUIDs" in any case, but only after whitespace, so a label
    /// that is just "UUID" is left alone.
    /// </summary>
    private static readonly Regex UuidSuffix =
        new(@"\s+UUIDs?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Field label for command forms: prefer the registry label; otherwise humanize
    /// snake_case argument keys (for example room_group_uuid becomes Room Group).
    /// Compound identifiers drop the redundant UUID suffix (room_group_uuid becomes Room Group).
    /// </summary>
    public static string FieldTitle(string? label, string key)
    {
        // A blank or missing label falls back to the argument key.
        var trimmed = string.IsNullOrWhiteSpace(label) ? key : label.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return key;
        // Only all-lowercase ASCII text with an underscore is humanized, so "Room_Group" or
        // "roomGroup" pass through unchanged.
        var humanized = LooksLikeSnakeCase(trimmed) ? SnakeToTitle(trimmed) : trimmed;
        var withoutUuid = UuidSuffix.Replace(humanized, "").Trim();
        // If stripping the suffix would leave nothing, the humanized text is kept.
        return string.IsNullOrEmpty(withoutUuid) ? humanized : withoutUuid;
    }

    public static string OptionLabel(string? value, string? label)
    {
        // A blank label falls back to the raw option value.
        if (!string.IsNullOrWhiteSpace(label)) return label.Trim();
        return value!;
    }

    private static bool LooksLikeSnakeCase(string text) =>
        text.Contains('_', StringComparison.Ordinal) && text.All(c =>
            char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_');

    /// <summary>
    /// Example: "room_group_uuid" becomes "Room Group Uuid", and FieldTitle then strips " Uuid" to
    /// give "Room Group". Empty entries are dropped, so "a__b" becomes "A B".
    /// </summary>
    private static string SnakeToTitle(string text) =>
        string.Join(' ', text
            .Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Length == 0
                ? word
                : char.ToUpperInvariant(word[0]) + word[1..]));
}
