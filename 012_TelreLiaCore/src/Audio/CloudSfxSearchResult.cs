namespace TelreLia.Core.Audio;

/// <summary>One page of search results; Count is the provider's total match count.</summary>
public sealed record CloudSfxSearchResult(
    IReadOnlyList<CloudSfxItem> Items,
    int Count,
    int Page,
    bool HasMore);
