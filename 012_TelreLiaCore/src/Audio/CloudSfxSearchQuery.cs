namespace TelreLia.Core.Audio;

/// <summary>A text search of a cloud sound-effect library, one page at a time, optionally bounded by duration in seconds.</summary>
public sealed record CloudSfxSearchQuery(
    string? Query,
    int Page = 1,
    int PageSize = 30,
    double? MinDuration = null,
    double? MaxDuration = null);
