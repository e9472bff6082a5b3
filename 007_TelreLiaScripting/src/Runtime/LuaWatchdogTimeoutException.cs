namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Raised when a Lua handler runs past its per-item deadline and the watchdog aborts it.
/// </summary>
public class LuaWatchdogTimeoutException : LuaRuntimeException
{
    public LuaWatchdogTimeoutException(string message) : base(message)
    {
    }
}
