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

    /// <returns>Opus bitrate (bps), loudness enable, forced 48 k Opus, 5.1 upmix, 7.1 upmix.</returns>
    public static (int Bitrate, bool Loudness, bool Opus48, bool Upmix51, bool Upmix71) Map(string quality) =>
        quality switch
        {
            Music => (96000, true, false, false, false),
            Broadcast => (128000, true, false, true, false),
            _ => (24000, false, true, false, true),
        };
}
