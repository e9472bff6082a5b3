namespace TelreLia.Core.Audio;

/// <summary>A voice a speech provider offers.</summary>
public sealed record SfxVoice(
    string VoiceId,
    string Name,
    string Category,
    string PreviewUrl,
    IReadOnlyDictionary<string, string> Labels);
