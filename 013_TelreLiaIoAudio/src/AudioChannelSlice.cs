using System;

namespace TelreLia.Io.Audio;

/// <summary>
/// Shared channel slicing for ch-N tracks.
/// Semantics: stream starts at channel N (1-based) and spans the requested width, which must fit within the source channels.
/// </summary>
public static class AudioChannelSlice
{
    /// <summary>
    /// Upper bound for device channel counts; nothing in this file checks against it.
    /// </summary>
    public const int MaxDeviceChannels = 256;

    /// <summary>
    /// Normalize stream start + publish width against source channel count.
    /// </summary>
    public static bool TryNormalize(int startChannel1Based, int requestedCount, int sourceChannels,
        out int start0, out int width, out int publishChannels)
    {
        start0 = 0;
        width = 0;
        publishChannels = 0;

        if (sourceChannels < 1 || startChannel1Based < 1 || startChannel1Based > sourceChannels)
            return false;

        start0 = startChannel1Based - 1;
        var available = sourceChannels - start0;
        // A zero or negative request means a width of one channel. Example: start 3, request 4,
        // source 6 gives start0 2 and width 4; a request of 5 fails.
        var normalized = requestedCount <= 0 ? 1 : requestedCount;
        if (normalized > available)
            return false;

        width = normalized;
        publishChannels = width;
        return true;
    }

    public static void CopySlice(ReadOnlySpan<float> frame, int start0, int width, Span<float> dest)
    {
        if (dest.Length == 0) return;
        if (start0 < 0 || width < 1 || start0 >= frame.Length)
        {
            dest.Clear();
            return;
        }

        // The copy stops at whichever is shortest: the width, the destination or the rest of the
        // frame. The unused tail of dest is zeroed so old samples never remain.
        var n = Math.Min(width, Math.Min(dest.Length, frame.Length - start0));
        for (var i = 0; i < n; i++)
            dest[i] = frame[start0 + i];
        if (n < dest.Length)
            dest.Slice(n).Clear();
    }

    public static string TrackName(int channel1Based) => $"ch-{channel1Based}";

    public static bool TryParseTrackName(string name, out int channel1Based)
    {
        channel1Based = 0;
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.AsSpan().Trim();
        if (n.Length < 4 || !n.StartsWith("ch-", StringComparison.OrdinalIgnoreCase)) return false;
        // Channel numbers must be 1 or more, so "ch-0" is rejected.
        return int.TryParse(n[3..], out channel1Based) && channel1Based >= 1;
    }

    /// <summary>Map 1-based source channel to 0-based device index.</summary>
    public static bool TryMapOutputChannel(int sourceChannel1Based, int destChannels, out int dest0)
    {
        dest0 = sourceChannel1Based - 1;
        // Example: source channel 3 on a 2-channel device gives dest0 2, which is rejected.
        return sourceChannel1Based >= 1 && destChannels >= 1 && dest0 < destChannels;
    }

    /// <summary>
    /// Start+width for a mix-bus output slice (width defaults to 2).
    /// </summary>
    public static bool TryMixBusSlice(int startChannel1Based, int requestedCount, int destChannels,
        out int start0, out int width)
    {
        // The mix bus defaults to a stereo pair. The slice is checked against the device channel
        // count.
        var req = requestedCount <= 0 ? 2 : requestedCount;
        return TryNormalize(startChannel1Based, req, destChannels, out start0, out width, out _);
    }
}
