namespace TelreLia.Plugins;

/// <summary>A display or admin web page of an interactive plugin.</summary>
public sealed class InteractiveSurfaceDef
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>The page's HTML file inside the package.</summary>
    public string Entry { get; set; } = "";
    /// <summary>True when several screens may show the surface at once.</summary>
    public bool Multi { get; set; }
}
