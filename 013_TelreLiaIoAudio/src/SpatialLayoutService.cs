using System.Text.Json;
using TelreLia.Core.Storage;
using TelreLia.Io.Audio.Models;

namespace TelreLia.Io.Audio;

/// <summary>
/// Keeps the spatial layouts of the system in <c>spatial/layouts.json</c> under the system data
/// directory. Every change is written through at once.
/// </summary>
public sealed class SpatialLayoutService : ISpatialService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly List<SpatialLayout> _layouts;

    public SpatialLayoutService(SystemDataDirectory systemDir)
    {
        _filePath = Path.Combine(systemDir.CreateDirectory("spatial"), "layouts.json");
        _layouts = Load(_filePath);
    }

    private static List<SpatialLayout> Load(string path)
    {
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<SpatialLayout>>(File.ReadAllText(path), JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // An unreadable file starts an empty set; the next save replaces it.
            return [];
        }
    }

    public async Task<IReadOnlyList<SpatialLayout>> GetAllLayoutsAsync()
    {
        await _lock.WaitAsync();
        try { return _layouts.ToList(); }
        finally { _lock.Release(); }
    }

    public async Task<SpatialLayout?> GetLayoutByIdAsync(Guid id)
    {
        await _lock.WaitAsync();
        try { return _layouts.FirstOrDefault(l => l.Id == id); }
        finally { _lock.Release(); }
    }

    public async Task<SpatialOutput?> GetOutputByIdAsync(Guid id)
    {
        await _lock.WaitAsync();
        try { return FindOutput(id); }
        finally { _lock.Release(); }
    }

    public async Task<SpatialOutput?> UpdateOutputAsync(Guid id, Action<SpatialOutput> update)
    {
        await _lock.WaitAsync();
        try
        {
            var output = FindOutput(id);
            if (output is null) return null;
            update(output);
            var layout = _layouts.First(l => l.Outputs.Contains(output));
            layout.UpdatedAt = DateTime.UtcNow;
            await SaveAsync();
            return output;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Adds <paramref name="layout"/>, or replaces the stored layout with the same id.</summary>
    public async Task SaveLayoutAsync(SpatialLayout layout)
    {
        await _lock.WaitAsync();
        try
        {
            _layouts.RemoveAll(l => l.Id == layout.Id);
            layout.UpdatedAt = DateTime.UtcNow;
            _layouts.Add(layout);
            await SaveAsync();
        }
        finally { _lock.Release(); }
    }

    private SpatialOutput? FindOutput(Guid id)
        => _layouts.SelectMany(l => l.Outputs).FirstOrDefault(o => o.Id == id);

    private async Task SaveAsync()
    {
        var tmp = _filePath + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(_layouts, JsonOptions));
        File.Move(tmp, _filePath, overwrite: true);
    }
}
