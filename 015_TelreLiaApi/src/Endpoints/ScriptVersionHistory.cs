using TelreLia.Core.Storage;

namespace TelreLia.Api.Endpoints;

/// <summary>The saved versions of one script, stored under the script's id.</summary>
public sealed class ScriptVersionHistory : IHasId
{
    /// <summary>The script's id.</summary>
    public string Id { get; set; } = "";
    /// <summary>Oldest first.</summary>
    public List<ScriptVersion> Versions { get; set; } = new();
}
