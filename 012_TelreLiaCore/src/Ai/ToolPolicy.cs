using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreLia.Core.Ai;

/// <summary>
/// Per-endpoint tool policy, parsed from JSON: which commands/scripts an assistant may
/// enumerate or call.
/// </summary>
public sealed class ToolPolicy
{
    public const string ModeNone = "none";     // no tools at all (plain chat)
    /// <summary>
    /// Allows every command and script but enumerates no auto-tools.
    /// </summary>
    public const string ModeCode = "code";
    public const string ModeAll = "all";
    public const string ModeCustom = "custom"; // commands allow-list (+ modules), scripts allow-list | AllScripts

    [JsonPropertyName("mode")] public string Mode { get; set; } = ModeNone;
    [JsonPropertyName("modules")] public List<string> Modules { get; set; } = new();   // exposes every command of these modules
    [JsonPropertyName("commands")] public List<string> Commands { get; set; } = new(); // exposes specific command ids
    [JsonPropertyName("scripts")] public List<string> Scripts { get; set; } = new();
    [JsonPropertyName("allScripts")] public bool AllScripts { get; set; }

    public static ToolPolicy None { get; } = new() { Mode = ModeNone };
    public static ToolPolicy Code { get; } = new() { Mode = ModeCode };
    public static ToolPolicy All { get; } = new() { Mode = ModeAll };

    public static ToolPolicy Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return None;
        // Blank, malformed or "null" JSON yields None, which grants no tools.
        try { return JsonSerializer.Deserialize<ToolPolicy>(json) ?? None; }
        catch (JsonException) { return None; }
    }

    /// <summary>True unless the mode is none or unknown.</summary>
    public bool AllowsAnything => Mode is ModeAll or ModeCustom or ModeCode;
    /// <summary>True if this policy enumerates command auto-tools.</summary>
    public bool EnumeratesCommandTools => Mode is ModeAll or ModeCustom;
    /// <summary>True if this policy enumerates script auto-tools.</summary>
    public bool EnumeratesScriptTools => Mode is ModeAll or ModeCustom;

    public bool AllowsCommand(string commandId, string? module)
    {
        if (Mode is ModeAll or ModeCode) return true;
        // Mode matches case-sensitively, so an unknown or differently cased mode allows nothing.
        if (Mode != ModeCustom) return false;
        // Matching ignores case, and a null module can match only by command id.
        return Commands.Contains(commandId, StringComparer.OrdinalIgnoreCase)
            || (module != null && Modules.Contains(module, StringComparer.OrdinalIgnoreCase));
    }

    public bool AllowsScript(string scriptId)
    {
        if (Mode is ModeAll or ModeCode) return true;
        if (Mode != ModeCustom) return false;
        // AllScripts counts only in custom mode, where it admits every script whatever the list
        // holds.
        return AllScripts || Scripts.Contains(scriptId, StringComparer.OrdinalIgnoreCase);
    }
}
