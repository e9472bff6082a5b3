using System.Text.Json;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Endpoints;

/// <summary>
/// Keeps the endpoint configs of this node in one JSON file, <c>endpoints.json</c> in the system
/// data folder, so they outlive a change of show.
/// </summary>
public sealed class JsonEndpointConfigStore : IEndpointConfigStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonEndpointConfigStore(SystemDataDirectory systemDir)
    {
        _path = Path.Combine(systemDir.Root, "endpoints.json");
    }

    /// <summary>All stored configs in stored order; empty when the file does not exist yet.</summary>
    public async Task<IReadOnlyList<EndpointConfig>> LoadAllAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await ReadAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stores the config, replacing the one with the same id or adding it at the end.</summary>
    public async Task SaveAsync(EndpointConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var configs = await ReadAsync().ConfigureAwait(false);
            var index = configs.FindIndex(c => c.Id == config.Id);
            if (index >= 0)
                configs[index] = config;
            else
                configs.Add(config);
            await WriteAsync(configs).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Removes the config with the id; an unknown id changes nothing.</summary>
    public async Task DeleteAsync(string endpointId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var configs = await ReadAsync().ConfigureAwait(false);
            if (configs.RemoveAll(c => c.Id == endpointId) > 0)
                await WriteAsync(configs).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<EndpointConfig>> ReadAsync()
    {
        if (!File.Exists(_path))
            return new List<EndpointConfig>();
        await using var stream = File.OpenRead(_path);
        var configs = await JsonSerializer.DeserializeAsync<List<EndpointConfig>>(stream, Json).ConfigureAwait(false)
            ?? new List<EndpointConfig>();
        // Property keys are matched regardless of case, as the endpoint providers read them.
        return configs
            .Select(c => c with
            {
                Properties = new Dictionary<string, string>(c.Properties ?? new(), StringComparer.OrdinalIgnoreCase),
            })
            .ToList();
    }

    private async Task WriteAsync(List<EndpointConfig> configs)
    {
        var tmp = _path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(configs, Json)).ConfigureAwait(false);
        File.Move(tmp, _path, overwrite: true);
    }
}
