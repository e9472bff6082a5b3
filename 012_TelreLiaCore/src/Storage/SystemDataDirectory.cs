namespace TelreLia.Core.Storage;

/// <summary>
/// The server's system-wide data folder: shared caches and binaries, and the shows folder with
/// its manifest.
/// </summary>
public sealed class SystemDataDirectory
{
    /// <summary>Full path of the system data folder.</summary>
    public string Root { get; }

    /// <summary>Folder holding one sub-folder per show.</summary>
    public string ShowsRoot => Path.Combine(Root, "shows");

    /// <summary>The shows manifest file.</summary>
    public string ManifestPath => Path.Combine(ShowsRoot, "shows.json");

    public SystemDataDirectory(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
    }

    /// <summary>
    /// Default root: "TelreLia" under the user's local application data folder.
    /// </summary>
    public static string ResolveRoot()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        return Path.Combine(string.IsNullOrEmpty(local) ? AppContext.BaseDirectory : local, "TelreLia");
    }

    /// <summary>Path of a sub-folder of the root, not created.</summary>
    public string For(string sub) => Path.Combine(Root, sub);

    /// <summary>A sub-folder of the root, created when missing.</summary>
    public string CreateDirectory(string sub)
    {
        var path = For(sub);
        Directory.CreateDirectory(path);
        return path;
    }
}
