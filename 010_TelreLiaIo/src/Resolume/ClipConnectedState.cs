/*
 * Connection states a Resolume clip can report, with explicit numeric values.
 */
namespace TelreLia.Io.Resolume;

public enum ClipConnectedState
{
    Unknown = 0,
    Empty = 1,
    Disconnected = 2,
    Previewing = 3,
    Connected = 4,
    ConnectedAndPreviewing = 5,
    SomeColumnClipConnector = 6
}
