/*
 * Keeps a set of category names in memory, loaded from categories.json in a given directory and
 * written back after every change. Every public member takes one SemaphoreSlim, so reads, changes
 * and reloads never overlap. Names compare case-sensitively, but the file is written in
 * case-insensitive order.
 */
using System.Text.Json;

namespace TelreLia.Io.Audio.Services;

public sealed class CategoryStore
{
    private string _filePath;
    /// <summary>
    /// Comparison is ordinal, so "Rock" and "rock" are stored as separate names.
    /// </summary>
    private readonly HashSet<string> _names = new(StringComparer.Ordinal);
    /// <summary>
    /// A SemaphoreSlim is used because AddAsync, RenameAsync and RemoveAsync await the save while
    /// holding it. It is not reentrant, so SaveAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public CategoryStore(string directory)
    {
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, "categories.json");
        // Loads without the lock, because the instance cannot be shared yet.
        Load();
    }

    public async Task ReloadAsync(string directory)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(directory);
            _filePath = Path.Combine(directory, "categories.json");
            // Clearing first keeps names from the old directory out; if the new file is missing,
            // the set stays empty.
            _names.Clear();
            Load();
        }
        finally
        {
            _lock.Release();
        }
    }

    private void Load()
    {
        if (!File.Exists(_filePath))
            return;

        try
        {
            // The whole list is parsed before any name is added, so a corrupt file adds nothing.
            var loaded = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_filePath));
            if (loaded != null)
                foreach (var n in loaded) _names.Add(n);
        }
        catch { /* corrupted file — start fresh */ }
    }

    /// <summary>
    /// Returns a snapshot copy of the set taken under the lock.
    /// </summary>
    public IReadOnlyCollection<string> GetAll()
    {
        _lock.Wait();
        // Returns a copy so the caller can iterate after the lock is released.
        try { return _names.ToList(); }
        finally { _lock.Release(); }
    }

    public bool Contains(string name)
    {
        _lock.Wait();
        try { return _names.Contains(name); }
        finally { _lock.Release(); }
    }

    public async Task<bool> AddAsync(string name)
    {
        await _lock.WaitAsync();
        try
        {
            if (!_names.Add(name))
                return false;
            await SaveAsync();
            return true;
        }
        finally { _lock.Release(); }
    }

    public async Task RenameAsync(string oldName, string newName)
    {
        await _lock.WaitAsync();
        try
        {
            // If oldName is absent, newName is still added; if newName already exists, the only
            // effect is removing oldName.
            _names.Remove(oldName);
            _names.Add(newName);
            await SaveAsync();
        }
        finally { _lock.Release(); }
    }

    public async Task<bool> RemoveAsync(string name)
    {
        await _lock.WaitAsync();
        try
        {
            if (!_names.Remove(name))
                return false;
            await SaveAsync();
            return true;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Must only be called while holding _lock.
    /// </summary>
    private async Task SaveAsync()
    {
        var sorted = _names.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var json = JsonSerializer.Serialize(sorted, JsonOpts);
        var tmp = _filePath + ".tmp";
        await File.WriteAllTextAsync(tmp, json);
        // The real file is replaced only after the full text has been written; an interrupted
        // write leaves just the .tmp file.
        File.Move(tmp, _filePath, overwrite: true);
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true
    };
}
