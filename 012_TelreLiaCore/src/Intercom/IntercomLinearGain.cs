namespace TelreLia.Core.Intercom;

/// <summary>
/// Linear audio gain. <c>1</c> is unity, values below unity attenuate and above unity amplify.
/// </summary>
public static class IntercomLinearGain
{
    public const float Min = 0.0f;
    public const float Max = 4.0f;
    public static float Clamp(float gain) => Math.Clamp(gain, Min, Max);
    /// <summary>
    /// Same bounds as the float overload.
    /// </summary>
    public static double Clamp(double gain) => Math.Clamp(gain, Min, Max);
}
