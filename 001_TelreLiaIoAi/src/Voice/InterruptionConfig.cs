/*
 * Immutable interruption settings record with value equality and a shared default.
 */
namespace TelreLia.Io.Ai.Voice;

public sealed record InterruptionConfig(
    bool   Enabled,
    int    MinSpeechMs,
    double Sensitivity)
{
    /// <summary>
    /// Interruption on, MinSpeechMs 300, Sensitivity 1.0.
    /// </summary>
    public static readonly InterruptionConfig Default = new InterruptionConfig(true, 300, 1.0);
}
