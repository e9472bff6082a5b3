/*
 * Transport command from ResolveTransportAction; None when the clip already matches the slot.
 */
namespace TelreLia.Io.Resolume;

public enum TransportAction
{
    None = 0,
    Resume = 1,
    Pause = 2
}
