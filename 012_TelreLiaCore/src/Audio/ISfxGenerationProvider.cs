using System.Text.Json.Serialization;

namespace TelreLia.Core.Audio;

/// <summary>
/// Provider-neutral text-to-audio generation.
/// Implemented by AI Sound Effects Service's ElevenLabs member; the shape is identical
/// for cloud, BYOK, or local Web TTS Extension members, so faders, cues,
/// and the generation UI never branch on the provider itself.
/// </summary>
public interface ISfxGenerationProvider
{
    /// <summary>Durations, variants, formats, legal profiles this provider supports.</summary>
    SfxGenerationCapabilities Capabilities { get; }

    /// <summary>Non-speech audio (SFX, music) from a text prompt.</summary>
    Task<GeneratedSfx> GenerateSfxAsync(SfxGenerationRequest request, CancellationToken ct = default);

    /// <summary>Speech from a voice profile + text + style.</summary>
    Task<GeneratedSfx> GenerateSpeechAsync(TtsGenerationRequest request, CancellationToken ct = default);

    /// <summary>Voice profiles visible to the configured key/account.</summary>
    Task<IReadOnlyList<SfxVoice>> ListVoicesAsync(CancellationToken ct = default);

    /// <summary>Character/feature budget so the UI can show generation cost up front.</summary>
    Task<SfxSubscriptionInfo> GetSubscriptionAsync(CancellationToken ct = default);
}
