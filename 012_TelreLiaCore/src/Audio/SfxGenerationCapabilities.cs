/*
 * Record of two flags: sound-effect generation and text-to-speech support.
 */
namespace TelreLia.Core.Audio;

public sealed record SfxGenerationCapabilities(
    bool SoundEffects,
    bool TextToSpeech);
