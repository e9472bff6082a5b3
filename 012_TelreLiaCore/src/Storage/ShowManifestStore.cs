using System.Text.Json;

namespace TelreLia.Core.Storage;

/// <summary>
/// The shows manifest (<see cref="SystemDataDirectory.ManifestPath"/>): which shows exist, each
/// with its own folder under <see cref="SystemDataDirectory.ShowsRoot"/>, and which one the server
/// opens at start.
/// </summary>
public sealed class ShowManifestStore
{
    /// <summary>Id of the show seeded when there is no usable manifest.</summary>
    public const string DefaultShowId = "default";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly SystemDataDirectory _systemDir;
    private readonly object _lock = new();

    public ShowManifestStore(SystemDataDirectory systemDir)
    {
        _systemDir = systemDir;
    }

    /// <summary>
    /// Makes the manifest usable: a missing or unreadable manifest becomes one show "default", an
    /// unknown active show falls back to the first one. Creates the active show's folder, writes
    /// the manifest and returns the active show's id.
    /// </summary>
    public string EnsureMigratedAndReady()
    {
        lock (_lock)
        {
            var manifest = Read() ?? new ShowManifest();
            if (manifest.Shows.Count == 0)
            {
                manifest.Shows.Add(new ShowManifestEntry { Id = DefaultShowId, Name = "Default" });
            }
            if (manifest.Shows.All(s => s.Id != manifest.ActiveShowId))
            {
                manifest.ActiveShowId = manifest.Shows[0].Id;
            }
            Directory.CreateDirectory(GetShowRoot(manifest.ActiveShowId));
            Write(manifest);
            return manifest.ActiveShowId;
        }
    }

    /// <summary>The folder of the show <paramref name="showId"/>.</summary>
    public string GetShowRoot(string showId) => Path.Combine(_systemDir.ShowsRoot, showId);

    /// <summary>The manifest as stored (empty when there is none yet).</summary>
    public ShowManifest List()
    {
        lock (_lock)
        {
            return Read() ?? new ShowManifest();
        }
    }

    /// <summary>
    /// Makes <paramref name="showId"/> the show opened at the next start. False when no such show
    /// exists.
    /// </summary>
    public bool SetActive(string showId)
    {
        lock (_lock)
        {
            var manifest = Read() ?? new ShowManifest();
            if (manifest.Shows.All(s => s.Id != showId)) return false;
            manifest.ActiveShowId = showId;
            Write(manifest);
            return true;
        }
    }

    /// <summary>
    /// Adds a show named <paramref name="name"/> with a new id, creates its folder and returns
    /// its entry. The active show does not change.
    /// </summary>
    public ShowManifestEntry Add(string name)
    {
        lock (_lock)
        {
            var manifest = Read() ?? new ShowManifest();
            var entry = new ShowManifestEntry { Id = Guid.NewGuid().ToString("N"), Name = name };
            manifest.Shows.Add(entry);
            Directory.CreateDirectory(GetShowRoot(entry.Id));
            Write(manifest);
            return entry;
        }
    }

    private ShowManifest? Read()
    {
        var path = _systemDir.ManifestPath;
        if (!File.Exists(path)) return null;
        try
        {
            var manifest = JsonSerializer.Deserialize<ShowManifest>(File.ReadAllText(path), Json);
            if (manifest is null) return null;
            manifest.Shows = (manifest.Shows ?? new()).Where(s => !string.IsNullOrWhiteSpace(s.Id)).ToList();
            return manifest;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Write(ShowManifest manifest)
    {
        Directory.CreateDirectory(_systemDir.ShowsRoot);
        var tmp = _systemDir.ManifestPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, Json));
        File.Move(tmp, _systemDir.ManifestPath, overwrite: true);
    }
}
