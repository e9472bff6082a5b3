using TelreLia.Core.Storage;

namespace TelreLia.Core.Modules;

/// <summary>
/// A saved show script: its Lua body and the switches that decide who may list and run it.
/// </summary>
public class ScriptDefinition : IHasId
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>The Lua source of the script.</summary>
    public string Code { get; set; } = "";
    /// <summary>Disabled scripts can be listed but not run.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Whether assistants may see and run the script.</summary>
    public bool AiEnabled { get; set; }
    /// <summary>Soft-deleted scripts are hidden from everyone.</summary>
    public bool IsDeleted { get; set; }
}
