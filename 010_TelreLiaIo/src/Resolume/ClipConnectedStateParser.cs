/*
 * Maps Resolume's clip connection text to a ClipConnectedState; matching is exact and
 * case-sensitive, so null, unlisted or differently cased text becomes Unknown.
 */
namespace TelreLia.Io.Resolume;

public static class ClipConnectedStateParser
{
    public static ClipConnectedState Parse(string? value) =>
        value switch
        {
            "Empty" => ClipConnectedState.Empty,
            "Disconnected" => ClipConnectedState.Disconnected,
            "Previewing" => ClipConnectedState.Previewing,
            "Connected" => ClipConnectedState.Connected,
            "Connected & previewing" => ClipConnectedState.ConnectedAndPreviewing,
            _ => ClipConnectedState.Unknown,
        };
}
