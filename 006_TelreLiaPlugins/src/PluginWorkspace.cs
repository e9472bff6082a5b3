/*
 * Plain data types for plugin workspaces: settable metadata with defaults, an immutable info
 * record that adds a manifest name and version to those metadata fields, a record for one file or
 * directory entry, and an exception raised for an unknown workspace id.
 */
namespace TelreLia.Plugins;

public sealed class PluginWorkspaceMetadata()
{
    public string   Id            { get; set; } = "";
    public string   Name          { get; set; } = "";
    public string   PluginId      { get; set; } = "";

    /// <summary>Template the workspace was created from; `device` by default.</summary>
    public string     Template      { get; set; } = "device";

    /// <summary>
    /// Neither timestamp has an initializer, so both stay at default(DateTime) until a caller sets
    /// them.
    /// </summary>
    public DateTime   CreatedAt     { get; set; }
    public DateTime   ModifiedAt    { get; set; }
    /// <summary>
    /// Stays null unless assigned; the other strings start empty instead.
    /// </summary>
    public string?    LlmEndpointId { get; set; }
}

public sealed record PluginWorkspaceInfo(string Id,
                                         string Name,
                                         string PluginId,
                                         string Template,
                                         DateTime CreatedAt,
                                         DateTime ModifiedAt,
                                         string? LlmEndpointId,
                                         string ManifestName,
                                         string Version);

public sealed record PluginWorkspaceFileEntry(string Path,
                                              string Name,
                                              bool IsDirectory,
                                              long Size,
                                              DateTime ModifiedAt);

/// <summary>
/// The message quotes the id, so id "ab1" gives "Plugin workspace 'ab1' does not exist".
/// </summary>
public sealed class PluginWorkspaceNotFoundException(string workspaceId)
    : Exception($"Plugin workspace '{workspaceId}' does not exist");
