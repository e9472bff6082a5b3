namespace TelreLia.Plugins;

/// <summary>A named interactive state value of an instance changed.</summary>
public sealed class InteractiveStateChangedEventArgs : EventArgs
{
    public string InstanceId { get; init; } = "";
    public string Key { get; init; } = "";
    public object? Value { get; init; }
}
