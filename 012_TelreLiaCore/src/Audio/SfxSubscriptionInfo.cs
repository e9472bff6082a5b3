namespace TelreLia.Core.Audio;

/// <summary>A provider account's tier and character quota; the reset time is in Unix seconds.</summary>
public sealed record SfxSubscriptionInfo(
    string Tier,
    long CharacterCount,
    long CharacterLimit,
    long? NextResetUnix);
