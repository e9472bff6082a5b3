namespace TelreLia.Plugins;

/// <summary>
/// An audio request of a plugin to its interactive clients: play with <see cref="PlayOptions"/>,
/// or stop (<see cref="StopTag"/> names the clips; null stops all).
/// </summary>
public sealed class InteractiveAudioEventArgs : EventArgs
{
    public string InstanceId { get; init; } = "";
    public IReadOnlyDictionary<string, object?>? PlayOptions { get; init; }
    public string? StopTag { get; init; }
}
