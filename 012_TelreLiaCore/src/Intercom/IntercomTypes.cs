namespace TelreLia.Core.Intercom;

/// <summary>
/// How a Remote Browser endpoint's occupy/release/take-over request
/// (POST /remote/{id}/occupy) resolved. Reported to the
/// requesting browser, which then either loads the live listener session or shows the
/// "another device holds the controls - Take control?" prompt.
/// </summary>
public enum RemoteBrowserOccupyResult
{
    /// <summary>No one held this endpoint's controls; the requesting browser is now it.</summary>
    Occupied,
    /// <summary>The requesting browser already held this endpoint's controls (re-open/refresh).</summary>
    AlreadyYours,
    /// <summary>Another client holds it and the caller didn't request a take-over.</summary>
    Busy,
    /// <summary>The caller took it over; the previous holder was signalled and kicked off.</summary>
    Kicked,
}

/// <summary>
/// Wire strings for listen control; PtlDown and PtlUp bracket push-to-listen.
/// </summary>
public static class LlmListenActions
{
    public const string Enable = "enable";
    public const string Disable = "disable";
    public const string PtlDown = "ptl-down";
    public const string PtlUp = "ptl-up";
}
