namespace TelreLia.Core.Audio;

/// <summary>Audio bytes downloaded from a cloud library, with a file name to save them under.</summary>
public sealed record CloudSfxDownload(
    byte[] Data,
    string ContentType,
    string SuggestedFileName,
    IReadOnlyList<string>? Tags = null);
