using System.Text.Json;
using Microsoft.Extensions.Configuration;
using TelreLia.Core.Storage;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Keeps virtual DMX channel state in one JSON file (endpoint id -> 512 channels). Saves are held
/// in memory and written shortly after the last change, so fast script loops do not write the file
/// on every channel.
/// </summary>
public sealed class VirtualDmxStateStore : IVirtualDmxStateStore, IDisposable
{
    /// <summary>Configuration key that overrides the state file path.</summary>
    public const string StateFileKey = "Dmx:VirtualStateFile";

    private const int WriteDelayMs = 500;

    private readonly string _path;
    private readonly object _lock = new();
    private readonly Dictionary<string, byte[]> _states;
    private readonly Timer _writeTimer;
    private bool _dirty;

    /// <summary>
    /// Creates the store. The file lives under the system data directory's "dmx" folder unless
    /// <see cref="StateFileKey"/> names another path.
    /// </summary>
    public VirtualDmxStateStore(IConfiguration configuration, SystemDataDirectory systemDir)
    {
        _path = configuration[StateFileKey] is { Length: > 0 } configured
            ? configured
            : Path.Combine(systemDir.For("dmx"), "virtual-dmx-state.json");
        _states = ReadFile(_path);
        _writeTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <inheritdoc />
    public byte[]? Load(string endpointId)
    {
        lock (_lock)
            return _states.TryGetValue(endpointId, out var channels) ? (byte[])channels.Clone() : null;
    }

    /// <inheritdoc />
    public void Save(string endpointId, byte[] channels)
    {
        lock (_lock)
        {
            _states[endpointId] = (byte[])channels.Clone();
            if (_dirty) return;
            _dirty = true;
            _writeTimer.Change(WriteDelayMs, Timeout.Infinite);
        }
    }

    /// <summary>Writes pending changes to the file now.</summary>
    public void Flush()
    {
        string json;
        lock (_lock)
        {
            if (!_dirty) return;
            _dirty = false;
            json = JsonSerializer.Serialize(_states);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>Stops the write timer and writes anything still pending.</summary>
    public void Dispose()
    {
        _writeTimer.Dispose();
        Flush();
    }

    private static Dictionary<string, byte[]> ReadFile(string path)
    {
        if (!File.Exists(path)) return new();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllText(path)) ?? new();
        }
        catch (JsonException)
        {
            // A damaged file starts the virtual inputs from zero rather than stopping the start.
            return new();
        }
    }
}
