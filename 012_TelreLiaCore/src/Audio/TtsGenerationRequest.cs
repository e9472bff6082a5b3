namespace TelreLia.Core.Audio;

/// <summary>Asks a provider to speak text in a voice; unset voice settings take the provider's defaults.</summary>
public sealed record TtsGenerationRequest(
    string Text,
    string VoiceId,
    string? ModelId = null,
    double? Stability = null,
    double? SimilarityBoost = null,
    double? Style = null,
    bool? UseSpeakerBoost = null);
