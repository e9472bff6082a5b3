namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Raised by runtime-owned tick/event/module work when a Lua value violates the
/// runtime's own API contract. Synchronous <see cref="LuaFunctionModule.Invoke"/>
/// functions should keep using <see cref="LuaApiException"/> for Lua-caller
/// parameter errors.
/// </summary>
public class LuaRuntimeException : Exception
{
    public LuaRuntimeException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException so its type and stack trace survive.
    /// </summary>
    public LuaRuntimeException(string message, Exception inner) : base(message, inner)
    {
    }
}
