/*
 * Builds and classifies output sink id strings by prefix; a null, empty or default local id counts
 * as the main engine sink.
 */
namespace TelreLia.Io.Audio;

/// <summary>Well-known output sink ids and helpers to classify them.</summary>
public static class AudioSinkIds
{
    public const string Local = "local:default";

    public static string LocalForDevice(string? device)
    {
        // A null or whitespace-only device falls back to Local, so "Speakers" gives
        // "local:Speakers" but "  " gives "local:default".
        if (!string.IsNullOrWhiteSpace(device))
            return "local:" + device;
        return Local;
    }

    public static bool IsNetworkSinkId(string? id) =>
        !string.IsNullOrEmpty(id) &&
        (id.StartsWith("sonos:", StringComparison.Ordinal) ||
         id.StartsWith("aes67:", StringComparison.Ordinal) ||
         id.StartsWith("fanout:", StringComparison.Ordinal));

    public static bool IsSpatialSinkId(string? id) =>
        !string.IsNullOrEmpty(id) && id.StartsWith("spatial:", StringComparison.Ordinal);

    /// <summary>
    /// Unlike the ordinal prefix checks above, this comparison ignores case.
    /// </summary>
    public static bool IsMainEngineSinkId(string? id) =>
        string.IsNullOrEmpty(id) || string.Equals(id, Local, StringComparison.OrdinalIgnoreCase);
}
