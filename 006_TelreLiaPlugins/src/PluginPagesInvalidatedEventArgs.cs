namespace TelreLia.Plugins;

/// <summary>Page renderings of an instance to refresh; null <see cref="PageIds"/> means every page.</summary>
public sealed class PluginPagesInvalidatedEventArgs : EventArgs
{
    public string InstanceId { get; init; } = "";
    public IReadOnlyList<string>? PageIds { get; init; }
}
