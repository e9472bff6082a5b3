using Microsoft.Extensions.Logging;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting;

/// <summary>
/// Lua logging API for trigger scripts.
/// Registered as global 'log' object in Lua with methods: info(), warn(), error().
/// </summary>
[MoonSharpUserData]
public class LuaLogApi
{
    /// <summary>
    /// May be null, in which case every log call from Lua is silently dropped.
    /// </summary>
    private readonly ILogger? _logger;
    private readonly string _prefix;

    public LuaLogApi(ILogger? logger, string prefix)
    {
        _logger = logger;
        _prefix = prefix;
    }

    /// <summary>
    /// Log an informational message.
    /// Lua usage: log.info("message")
    /// </summary>
    public void info(string message)
    {
        // Structured placeholders keep the prefix and message as separate log fields; a message
        // containing braces is not treated as a template.
        _logger?.LogInformation("[{Prefix}] {Message}", _prefix, message);
    }

    /// <summary>
    /// Log a warning message.
    /// Lua usage: log.warn("message")
    /// </summary>
    public void warn(string message)
    {
        _logger?.LogWarning("[{Prefix}] {Message}", _prefix, message);
    }

    /// <summary>
    /// Log an error message.
    /// Lua usage: log.error("message")
    /// </summary>
    public void error(string message)
    {
        _logger?.LogError("[{Prefix}] {Message}", _prefix, message);
    }
}
