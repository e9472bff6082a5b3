namespace TelreLia.Core.Audio;

/// <summary>One sound in a cloud library's search results.</summary>
public sealed record CloudSfxItem(
    string Id,
    string Name,
    IReadOnlyList<string> Tags,
    double DurationSeconds,
    string PreviewUrl,
    string Author,
    string? License,
    string? Link);
