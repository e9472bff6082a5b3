namespace TelreLia.Api.Endpoints;

/// <summary>One saved version of a script's code.</summary>
public sealed class ScriptVersion
{
    /// <summary>1 for the first saved code, counting up per script.</summary>
    public int Number { get; set; }
    /// <summary>The script's name when this code was saved.</summary>
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public DateTime SavedAt { get; set; }
}
