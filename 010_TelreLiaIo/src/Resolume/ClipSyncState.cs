/*
 * Outcomes of a clip sync evaluation for one mapping at the current slot position.
 */
namespace TelreLia.Io.Resolume;

public enum ClipSyncState
{
    NoMapping = 0,
    Unreachable = 1,
    NotActive = 2,
    BeyondClipLength = 3,
    InSync = 4,
    Correcting = 5,
    UncertainLatency = 6,
    FrozenInDisabledRange = 7,
    FrozenOutsideMedia = 8
}
