namespace TelreLia.Plugins;

/// <summary>A named event a plugin instance emitted, or one put on the <see cref="PluginEventBus"/>.</summary>
public sealed class PluginEventArgs : EventArgs
{
    private readonly string? _kind;

    public string InstanceId { get; init; } = "";
    public string EventId { get; init; } = "";
    public IReadOnlyDictionary<string, object?>? Payload { get; init; }

    /// <summary>
    /// The event kind subscribers match on: as given, else <c>plugin.{InstanceId}.{EventId}</c>
    /// for an instance's event.
    /// </summary>
    public string Kind
    {
        get => _kind ?? $"plugin.{InstanceId}.{EventId}";
        init => _kind = value;
    }
}
