namespace TelreLia.Io.Surfaces;

/// <summary>
/// Optional lock interface implemented by surfaces that support PIN lock.
/// </summary>
public interface ILockableSurface
{
    bool PinLockEnabled { get; }
    bool IsLocked { get; }
    /// <summary>
    /// The argument is the new locked state.
    /// </summary>
    event Action<bool>? LockChanged;
    void LockNow();
    /// <summary>
    /// Unlocks without checking the PIN.
    /// </summary>
    void UnlockOverride();
}
