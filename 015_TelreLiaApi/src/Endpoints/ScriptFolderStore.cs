using System.Text.Json;
using TelreLia.Core.Storage;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Script folders and which folder each script is in, kept in the show folder's
/// <c>script-folders.json</c>. A script is in at most one folder; deleting a folder takes its
/// scripts out of it.
/// </summary>
public sealed class ScriptFolderStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly object _lock = new();
    private readonly FileContent _content;

    public ScriptFolderStore(ShowDataDirectory dataDirectory)
    {
        _path = Path.Combine(dataDirectory.Directory, "script-folders.json");
        _content = File.Exists(_path)
            ? JsonSerializer.Deserialize<FileContent>(File.ReadAllText(_path), JsonOptions) ?? new FileContent()
            : new FileContent();
    }

    /// <summary>Every folder, by name.</summary>
    public IReadOnlyList<ScriptFolder> ListFolders()
    {
        lock (_lock) return _content.Folders.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The folder with <paramref name="id"/>, or null.</summary>
    public ScriptFolder? GetFolder(string id)
    {
        lock (_lock) return _content.Folders.FirstOrDefault(f => f.Id == id);
    }

    /// <summary>Adds a folder named <paramref name="name"/>; a blank name is refused.</summary>
    public ScriptFolder CreateFolder(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Folder name is required", nameof(name));
        lock (_lock)
        {
            var folder = new ScriptFolder { Name = name.Trim() };
            _content.Folders.Add(folder);
            Save();
            return folder;
        }
    }

    /// <summary>Renames the folder; null for an unknown id, a blank name is refused.</summary>
    public ScriptFolder? RenameFolder(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Folder name is required", nameof(name));
        lock (_lock)
        {
            var folder = _content.Folders.FirstOrDefault(f => f.Id == id);
            if (folder is null) return null;
            folder.Name = name.Trim();
            Save();
            return folder;
        }
    }

    /// <summary>Deletes the folder and files its scripts nowhere; false for an unknown id.</summary>
    public bool DeleteFolder(string id)
    {
        lock (_lock)
        {
            if (_content.Folders.RemoveAll(f => f.Id == id) == 0) return false;
            foreach (var scriptId in _content.Assignments.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
                _content.Assignments.Remove(scriptId);
            Save();
            return true;
        }
    }

    /// <summary>The id of the folder the script is in, or null.</summary>
    public string? GetFolderOf(string scriptId)
    {
        lock (_lock) return _content.Assignments.TryGetValue(scriptId, out var folderId) ? folderId : null;
    }

    /// <summary>Script id to folder id for every filed script.</summary>
    public IReadOnlyDictionary<string, string> GetAssignments()
    {
        lock (_lock) return new Dictionary<string, string>(_content.Assignments);
    }

    /// <summary>
    /// Files the script in <paramref name="folderId"/>, or in no folder when it is null or blank;
    /// an unknown folder is refused.
    /// </summary>
    public void SetFolder(string scriptId, string? folderId)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(folderId))
            {
                _content.Assignments.Remove(scriptId);
            }
            else
            {
                if (_content.Folders.All(f => f.Id != folderId))
                    throw new ArgumentException($"Unknown folder '{folderId}'", nameof(folderId));
                _content.Assignments[scriptId] = folderId;
            }
            Save();
        }
    }

    private void Save()
    {
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_content, JsonOptions));
        File.Move(temp, _path, overwrite: true);
    }

    private sealed class FileContent
    {
        public List<ScriptFolder> Folders { get; set; } = new();
        public Dictionary<string, string> Assignments { get; set; } = new();
    }
}
