namespace TelreLia.Io.Audio;

/// <summary>
/// Matches PortAudio device names to ASIO driver keys (and vice versa). Hosts often differ
/// only by case, spaces vs underscores (e.g. driver key <c>Dante_Virtual_Soundcard</c> vs
/// device name <c>Dante Virtual Soundcard</c>).
/// </summary>
public static class PortAudioDeviceMatch
{
    public static bool Same(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;

        if (a.Equals(b, StringComparison.OrdinalIgnoreCase))
            return true;

        // Second pass: after trimming, spaces become underscores, so " Line In 1 " matches
        // "line_in_1".
        var na = Normalize(a);
        var nb = Normalize(b);
        return na.Length > 0 && na.Equals(nb, StringComparison.OrdinalIgnoreCase);
    }

    public static bool MatchesAny(string? captureDevice, string? deviceId, string? deviceName)
        => Same(captureDevice, deviceId) || Same(captureDevice, deviceName);

    private static string Normalize(string value)
        => value.Trim().Replace(' ', '_');
}
