using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Cluster;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Storage;
using TelreLia.Io;
using TelreLia.Scripting.Runtime;

namespace TelreLia.Plugins;

/// <summary>
/// The node's plugin library: installs checked packages into the plugins folder (one folder per
/// plugin, one sub-folder per version, beside it a <c>{version}.install.json</c> record), keeps
/// the installed versions, and provides one <see cref="IEndpointProvider"/> per plugin endpoint
/// whose instances are <see cref="PluginEndpoint"/>s running the newest installed version (or the
/// version their <c>pluginVersion</c> property names).
/// </summary>
public sealed class PluginManager
{
    private const string RecordSuffix = ".install.json";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly string _pluginsDirectory;
    private readonly PluginTrustStore _trustStore;
    private readonly PluginPackageReader _reader;
    private readonly EndpointRegistry _registry;
    private readonly IInteractiveStatePersistence _statePersistence;
    private readonly IClusterDesiredStatePublisher _clusterPublisher;
    private readonly IPluginScriptRunner _scriptRunner;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger? _logger;
    private readonly MediaFolderResolver? _mediaFolderResolver;
    private readonly LuaRuntimeOptions? _runtimeOptions;
    private readonly PluginFaultTracker _faultTracker = new();
    private readonly object _sync = new();
    private Dictionary<string, List<InstalledPluginVersion>>? _installed;

    /// <param name="pluginsDirectory">Where packages are installed.</param>
    /// <param name="pluginStateDirectory">The show's plugin-state folder (state itself goes through <paramref name="statePersistence"/>).</param>
    /// <param name="requireSignature">
    /// Plugins:RequireSignature — when true an unsigned package is refused. A signed package must
    /// verify against a trusted key either way. Unless the host passes the setting, unsigned
    /// packages are refused.
    /// </param>
    public PluginManager(
        string pluginsDirectory,
        string pluginStateDirectory,
        PluginTrustStore trustStore,
        PluginPackageReader reader,
        EndpointRegistry registry,
        ShowDataDirectory showDataDirectory,
        IInteractiveStatePersistence statePersistence,
        IClusterDesiredStatePublisher clusterPublisher,
        IPluginScriptRunner scriptRunner,
        bool requireSignature = true,
        ILoggerFactory? loggerFactory = null,
        MediaFolderResolver? mediaFolderResolver = null,
        LuaRuntimeOptions? runtimeOptions = null)
    {
        _pluginsDirectory = Path.GetFullPath(pluginsDirectory);
        Directory.CreateDirectory(_pluginsDirectory);
        _trustStore = trustStore;
        _reader = reader;
        _registry = registry;
        _statePersistence = statePersistence;
        _clusterPublisher = clusterPublisher;
        _scriptRunner = scriptRunner;
        RequireSignature = requireSignature;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory?.CreateLogger<PluginManager>();
        _mediaFolderResolver = mediaFolderResolver;
        _runtimeOptions = runtimeOptions;
    }

    /// <summary>True when only signed packages from trusted keys may be installed.</summary>
    public bool RequireSignature { get; }

    /// <summary>Raised after a plugin was installed or uninstalled.</summary>
    public event EventHandler? PluginsChanged;

    /// <summary>Provider type of one endpoint of a plugin: <c>plugin:{pluginId}</c>, or <c>plugin:{pluginId}:{endpointId}</c> for a non-default endpoint.</summary>
    public static string BuildProviderType(string pluginId, string endpointId) =>
        endpointId == PluginManifest.DefaultEndpointId ? $"plugin:{pluginId}" : $"plugin:{pluginId}:{endpointId}";

    /// <summary>Reads the installed plugins from disk once; later calls do nothing.</summary>
    public void EnsureLoaded()
    {
        lock (_sync)
        {
            if (_installed is not null)
            {
                return;
            }
            var installed = new Dictionary<string, List<InstalledPluginVersion>>(StringComparer.Ordinal);
            foreach (var pluginDir in Directory.EnumerateDirectories(_pluginsDirectory))
            {
                foreach (var recordPath in Directory.EnumerateFiles(pluginDir, "*" + RecordSuffix))
                {
                    try
                    {
                        var version = ReadRecord(pluginDir, recordPath);
                        if (!installed.TryGetValue(version.Manifest.Id, out var list))
                        {
                            installed[version.Manifest.Id] = list = [];
                        }
                        list.Add(version);
                    }
                    catch (Exception ex) when (ex is IOException or JsonException or PluginValidationException
                                                   or UnauthorizedAccessException)
                    {
                        _logger?.LogWarning("Skipping unreadable plugin install {Record}: {Error}", recordPath, ex.Message);
                    }
                }
            }
            _installed = installed;
        }
    }

    /// <summary>The newest installed version of each plugin.</summary>
    public IReadOnlyList<InstalledPluginVersion> GetInstalled()
    {
        EnsureLoaded();
        lock (_sync)
        {
            return _installed!.Values.Select(Newest).OrderBy(v => v.Manifest.Id, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>The installed version of a plugin (the newest when <paramref name="version"/> is null), or null.</summary>
    public InstalledPluginVersion? FindVersion(string pluginId, string? version = null)
    {
        EnsureLoaded();
        lock (_sync)
        {
            if (!_installed!.TryGetValue(pluginId, out var versions) || versions.Count == 0)
            {
                return null;
            }
            return version is null
                ? Newest(versions)
                : versions.FirstOrDefault(v => string.Equals(v.Version, version, StringComparison.Ordinal));
        }
    }

    /// <summary>One provider per endpoint of every installed plugin.</summary>
    public IReadOnlyList<IEndpointProvider> GetProviders()
    {
        return GetInstalled()
            .SelectMany(v => v.Manifest.EndpointIds.Select(endpointId =>
                (IEndpointProvider)new PluginEndpointProvider(this, v.Manifest.Id, endpointId)))
            .ToList();
    }

    /// <summary>
    /// Checks and installs a package. Its embedded signature must verify against a trusted key;
    /// an unsigned package is refused when <see cref="RequireSignature"/> is set. Of
    /// <paramref name="grantedCapabilities"/> only those the manifest declares are granted.
    /// Reinstalling a version replaces its files. Throws <see cref="PluginValidationException"/>
    /// for a refused package.
    /// </summary>
    public async Task<InstalledPluginVersion> InstallAsync(Stream package, IEnumerable<string>? grantedCapabilities = null,
        CancellationToken ct = default)
    {
        var checkedPackage = await _reader.ReadAsync(package, ct);
        string? keyId = null;
        if (checkedPackage.EmbeddedSignature is { } signature)
        {
            keyId = _trustStore.VerifySignature(checkedPackage.Digest, signature).KeyId;
        }
        else if (RequireSignature)
        {
            throw new PluginValidationException(
                "package is not signed, and this node only installs signed plugins (Plugins:RequireSignature)");
        }

        var manifest = checkedPackage.Manifest;
        var granted = new HashSet<string>(
            (grantedCapabilities ?? []).Where(c => manifest.Capabilities.Contains(c, StringComparer.Ordinal)),
            StringComparer.Ordinal);
        var pluginDir = Path.Combine(_pluginsDirectory, manifest.Id);
        var versionDir = Path.Combine(pluginDir, manifest.Version);
        var installed = new InstalledPluginVersion(manifest.Version, versionDir, manifest, checkedPackage.Sha256,
            DateTime.UtcNow, granted, keyId is not null, keyId);

        EnsureLoaded();
        lock (_sync)
        {
            // Extracted beside the target first, so a failed extraction leaves the old files intact.
            var staging = versionDir + ".staging";
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
            checkedPackage.ExtractTo(staging);
            if (Directory.Exists(versionDir))
            {
                Directory.Delete(versionDir, recursive: true);
            }
            Directory.Move(staging, versionDir);
            WriteRecord(pluginDir, installed);

            if (!_installed!.TryGetValue(manifest.Id, out var versions))
            {
                _installed[manifest.Id] = versions = [];
            }
            versions.RemoveAll(v => v.Version == manifest.Version);
            versions.Add(installed);
        }
        _logger?.LogInformation("Installed plugin {Id} {Version} ({Signed})", manifest.Id, manifest.Version,
            keyId is null ? "unsigned" : $"signed by {keyId}");
        OnPluginsChanged();
        return installed;
    }

    /// <summary>Removes every instance of the plugin from the registry and deletes all its versions; false when not installed.</summary>
    public async Task<bool> UninstallAsync(string pluginId, CancellationToken ct = default)
    {
        var current = FindVersion(pluginId);
        if (current is null)
        {
            return false;
        }
        foreach (var endpointId in current.Manifest.EndpointIds)
        {
            foreach (var endpoint in _registry.GetByProvider(BuildProviderType(pluginId, endpointId)))
            {
                await _registry.RemoveAsync(endpoint.Id, ct);
            }
        }
        lock (_sync)
        {
            _installed!.Remove(pluginId);
            var pluginDir = Path.Combine(_pluginsDirectory, pluginId);
            if (Directory.Exists(pluginDir))
            {
                Directory.Delete(pluginDir, recursive: true);
            }
        }
        _logger?.LogInformation("Uninstalled plugin {Id}", pluginId);
        OnPluginsChanged();
        return true;
    }

    /// <summary>Creates an instance of a plugin endpoint (the provider's CreateAsync).</summary>
    internal PluginEndpoint CreateInstance(string pluginId, string endpointId, string name, Dictionary<string, object> config)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in config)
        {
            properties[key] = ToPropertyString(value);
        }
        properties.TryGetValue("pluginVersion", out var requested);
        // A stamped version that is no longer installed falls back to the newest.
        var version = (string.IsNullOrWhiteSpace(requested) ? null : FindVersion(pluginId, requested))
                      ?? FindVersion(pluginId)
                      ?? throw new InvalidOperationException($"Plugin '{pluginId}' is not installed");
        properties["pluginVersion"] = version.Version;
        return new PluginEndpoint(version.Manifest, version.Directory, version.GrantedCapabilities, properties, name,
            _faultTracker, endpointId, _loggerFactory, _runtimeOptions, _statePersistence, _scriptRunner,
            _mediaFolderResolver);
    }

    private void OnPluginsChanged()
    {
        try { PluginsChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger?.LogWarning(ex, "PluginsChanged handler threw"); }
        // Cluster members re-read the endpoint configs, whose providers just changed.
        _ = PublishAsync();
    }

    private async Task PublishAsync()
    {
        try { await _clusterPublisher.PublishEndpointConfigsAsync(); }
        catch (Exception ex) { _logger?.LogWarning(ex, "Publishing endpoint configs after a plugin change failed"); }
    }

    private static InstalledPluginVersion Newest(List<InstalledPluginVersion> versions) =>
        versions.Aggregate((a, b) => SemVer.Compare(b.Version, a.Version) > 0 ? b : a);

    private static string ToPropertyString(object? value) => value switch
    {
        null => "",
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? "",
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => "",
        JsonElement e => e.GetRawText(),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static void WriteRecord(string pluginDir, InstalledPluginVersion version)
    {
        var record = new InstallRecord
        {
            Version = version.Version,
            Sha256 = version.Sha256,
            InstalledAt = version.InstalledAt,
            GrantedCapabilities = [.. version.GrantedCapabilities],
            Signed = version.Signed,
            SignedByKeyId = version.SignedByKeyId,
        };
        File.WriteAllText(Path.Combine(pluginDir, version.Version + RecordSuffix), JsonSerializer.Serialize(record, JsonOpts));
    }

    private static InstalledPluginVersion ReadRecord(string pluginDir, string recordPath)
    {
        var record = JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(recordPath), JsonOpts)
                     ?? throw new JsonException("empty install record");
        var versionDir = Path.Combine(pluginDir, record.Version);
        var manifest = PluginManifest.Parse(File.ReadAllText(Path.Combine(versionDir, "plugin.json")));
        return new InstalledPluginVersion(record.Version, versionDir, manifest, record.Sha256, record.InstalledAt,
            new HashSet<string>(record.GrantedCapabilities, StringComparer.Ordinal), record.Signed, record.SignedByKeyId);
    }

    private sealed class InstallRecord
    {
        public string Version { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public DateTime InstalledAt { get; set; }
        public List<string> GrantedCapabilities { get; set; } = [];
        public bool Signed { get; set; }
        public string? SignedByKeyId { get; set; }
    }
}
