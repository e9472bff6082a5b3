namespace TelreLia.Core.Audio;

/// <summary>Audio a provider generated, with its content type and a file name to save it under.</summary>
public sealed record GeneratedSfx(
    byte[] Data,
    string ContentType,
    string SuggestedFileName);
