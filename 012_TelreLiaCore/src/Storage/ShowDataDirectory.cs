namespace TelreLia.Core.Storage;

/// <summary>
/// The folder of the active show: its databases and show-scoped files live below it.
/// </summary>
public sealed class ShowDataDirectory
{
    /// <summary>Full path of the show folder; created when missing.</summary>
    public string Directory { get; }

    public ShowDataDirectory(string root)
    {
        Directory = Path.GetFullPath(root);
        System.IO.Directory.CreateDirectory(Directory);
    }

    /// <summary>A sub-folder of the show folder, created when missing.</summary>
    public string For(string sub)
    {
        var path = Path.Combine(Directory, sub);
        System.IO.Directory.CreateDirectory(path);
        return path;
    }
}
