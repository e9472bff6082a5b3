namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Describes a fault raised by code scheduled on an instance's scheduling
/// channel.
/// </summary>
public sealed class RuntimeFaultedEventArgs : EventArgs
{
    /// <summary>
    /// Reason is required at construction, while Traceback may be null.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>Lua traceback when available.</summary>
    public string? Traceback { get; init; }
}
