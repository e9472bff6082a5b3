namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Raised when an instance's work queue is full: a non-droppable item is refused, or a queued
/// item was dropped to admit newer work.
/// </summary>
public class LuaQueueSaturatedException : LuaRuntimeException
{
    public LuaQueueSaturatedException(string message) : base(message)
    {
    }
}
