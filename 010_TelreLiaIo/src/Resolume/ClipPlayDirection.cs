/*
 * Clip playback direction; ResolveTransportAction compares against Forward and Paused.
 */
namespace TelreLia.Io.Resolume;

public enum ClipPlayDirection
{
    Unknown = 0,
    Reverse = 1,
    Paused = 2,
    Forward = 3
}
