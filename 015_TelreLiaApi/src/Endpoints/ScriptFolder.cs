namespace TelreLia.Api.Endpoints;

/// <summary>A named folder that scripts are filed in.</summary>
public sealed class ScriptFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
}
