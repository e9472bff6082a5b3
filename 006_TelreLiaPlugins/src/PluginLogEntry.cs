using TelreLia.Scripting.Runtime;

namespace TelreLia.Plugins;

/// <summary>One log line of a plugin instance.</summary>
public sealed class PluginLogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public LuaLogLevel Level { get; init; }
    public string Message { get; init; } = "";
}
