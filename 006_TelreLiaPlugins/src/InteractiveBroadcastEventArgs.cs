namespace TelreLia.Plugins;

/// <summary>A topic and payload a plugin broadcasts to its interactive clients, optionally to one role.</summary>
public sealed class InteractiveBroadcastEventArgs : EventArgs
{
    public string InstanceId { get; init; } = "";
    public string Topic { get; init; } = "";
    public IReadOnlyDictionary<string, object?>? Payload { get; init; }
    public string? Role { get; init; }
}
