namespace TelreLia.Io.Audio.CloudSfx;

/// <summary>
/// Metadata for a single generated audio file.
/// </summary>
public sealed record SfxGenerationEntry(
    string Id,
    string Type,
    string FilePath,
    string ContentType,
    string EndpointId,
    string? Prompt,
    string? Text,
    string? VoiceId,
    string? SuggestedFileName,
    DateTime CreatedAt);
