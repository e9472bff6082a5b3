using System;

namespace TelreLia.Io.Audio;

/// <summary>
/// Standard wording for local-host PortAudio/WASAPI health (server dashboard tiles).
/// Network sinks (AES67, Dante, ST2110, Sonos, garden) are separate endpoints with
/// their own health and must keep working when the local audio host is missing.
/// </summary>
public static class LocalAudioHealthMessages
{
    /// <summary>No devices in this process (Linux container / headless without audio).</summary>
    public const string NoLocalDevice =
        "No local audio device — that's OK. Skip hearing on this box, or send cartwall SFX to a network audio device (AES67, ST2110, Sonos, garden speaker, etc.) under I/O.";

    /// <summary>Hardware still unplugged after a manual rescan (server operator host).</summary>
    public const string NoLocalDeviceAfterRescan =
        "No local audio device — that's OK. Skip hearing on this box, or send cartwall SFX to a network audio device (AES67, ST2110, Sonos, garden speaker, etc.) under I/O.";

    /// <summary>Append to degraded messages so it is obvious other audio still works.</summary>
    public const string NetworkAudioDevicesStillWork =
        "Network audio devices (AES67, ST2110, Sonos, garden speaker, etc.) still work — configure under I/O.";

    /// <summary>
    /// This matches on the shared prefix, so both no-device messages are recognised; a reworded
    /// message must keep that prefix.
    /// </summary>
    public static bool IsNoLocalDeviceMessage(string? message) =>
        !string.IsNullOrEmpty(message) &&
        message.StartsWith("No local audio device", StringComparison.Ordinal);
}
