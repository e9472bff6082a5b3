namespace TelreLia.Core.Audio;

/// <summary>Asks a provider for a sound effect from a text prompt; unset options take the provider's defaults.</summary>
public sealed record SfxGenerationRequest(
    string Prompt,
    double? DurationSeconds = null,
    bool? Loop = null,
    double? PromptInfluence = null);
