namespace TelreLia.Core.Intercom;

/// <summary>
/// Server-side mirror of the controller's remote-browser slot start microphone /
/// start camera UI predicates. Keeps device-prompt and slot config consistent
/// for API/REST/config-file callers.
/// </summary>
public static class RemoteBrowserSlotStartMedia
{
    /// <summary>Effective "start with the microphone muted" — false without Allow audio or under View only.</summary>
    public static bool MicrophoneMuted(bool allowAudio, bool viewOnly, bool startMicrophoneMuted) =>
        allowAudio && !viewOnly && startMicrophoneMuted;

    /// <summary>Effective "start with the camera off" — false without Allow video or under View only.</summary>
    public static bool CameraDisabled(bool allowVideo, bool viewOnly, bool startCameraDisabled) =>
        allowVideo && !viewOnly && startCameraDisabled;

    /// <summary>
    /// Resets the start flags when send is off, so hidden stale state never round-trips.
    /// </summary>
    public static void ClearWhenSendOff(RemoteBrowserSlot slot)
    {
        // Mirrors MicrophoneMuted and CameraDisabled, so stored flags agree with the effective
        // values afterwards.
        if (!slot.AllowAudio || slot.ViewOnly)
        {
            slot.StartMicrophoneMuted = false;
        }

        if (!slot.AllowVideo || slot.ViewOnly)
        {
            slot.StartCameraDisabled = false;
        }
    }
}
