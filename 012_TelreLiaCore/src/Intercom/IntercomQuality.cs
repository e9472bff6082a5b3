namespace TelreLia.Core.Intercom;

/// <summary>
/// Quality choices for intercom / node audio.
/// </summary>
public static class IntercomQuality
{
    /// <summary>
    /// In Map, any string other than music or broadcast, including null-like or mistyped ones,
    /// takes the last arm.
    /// </summary>
    public const string Voice = "voice";
    public const string Music = "music";
    public const string Broadcast = "broadcast";

    /// <returns>Opus max bitrate (bps), stereo, DTX, RED, voice processing.</returns>
    public static (int MaxBitrate, bool Stereo, bool Dtx, bool Red, bool VoiceProcessing) Map(string quality) =>
        quality switch
        {
            Music => (96000, true, false, false, false),
            Broadcast => (128000, true, false, true, false),
            _ => (24000, false, true, false, true),
        };
}
