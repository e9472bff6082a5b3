using System.IO.Compression;
using System.Text;
using TelreLia.Core.Cluster;
using TelreLia.Core.Commands;
using TelreLia.Core.Secrets;
using TelreLia.Core.Storage;
using TelreLia.Io;
using TelreLia.Plugins;
using TelreLia.Scripting;

namespace TelreLia.Tests.Plugins;

/// <summary>A temp folder removed on dispose.</summary>
internal sealed class PluginTempDir : IDisposable
{
    public PluginTempDir()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "telrelia-plugins-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Sub(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Command bus for a script host that only validates Lua.</summary>
internal sealed class PluginTestCommandBus : ICommandBus
{
    public Task<CommandResult> ExecuteAsync(string commandId, Dictionary<string, object?>? args, ShowContext ctx,
        CancellationToken ct = default) => Task.FromResult(CommandResult.Fail($"no command '{commandId}' in plugin tests"));
}

/// <summary>Counts publish requests.</summary>
internal sealed class PluginTestClusterPublisher : IClusterDesiredStatePublisher
{
    public int Published;

    public Task PublishEndpointConfigsAsync(CancellationToken ct = default)
    {
        Interlocked.Increment(ref Published);
        return Task.CompletedTask;
    }
}

/// <summary>Records the scripts a plugin asks to run.</summary>
internal sealed class PluginTestScriptRunner : IPluginScriptRunner
{
    public List<string> Runs { get; } = [];

    public void RunScript(string scriptId, IReadOnlyDictionary<string, object?>? args, Action<string> warn)
    {
        lock (Runs) Runs.Add(scriptId);
    }
}

/// <summary>Secret store keeping plaintexts in memory under "secret:N" references.</summary>
internal sealed class PluginTestSecretStore : ISecretStore
{
    public Dictionary<string, string> Values { get; } = [];

    public string Store(string plaintext, string? existingRef = null)
    {
        var reference = existingRef ?? $"secret:{Values.Count + 1}";
        Values[reference] = plaintext;
        return reference;
    }

    public string Resolve(string value) => Values.TryGetValue(value, out var plain) ? plain : value;

    public void Delete(string reference) => Values.Remove(reference);
}

internal static class PluginTestPackages
{
    public const string DimmerId = "com.test.dimmer";

    public const string DimmerManifest = """
        {
          "id": "com.test.dimmer",
          "name": "Dimmer",
          "version": "1.0.0",
          "entry": "main.lua",
          "capabilities": ["tcp", "udp"],
          "endpoint": { "kind": "Control", "direction": "Output" },
          "configSchema": [ { "key": "step", "label": "Step", "type": "number", "default": 1 } ],
          "actions": [
            { "id": "set_level", "label": "Set level",
              "args": [ { "key": "value", "label": "Value", "type": "number", "required": true } ] }
          ],
          "events": [ { "id": "level_changed" } ],
          "variables": [ { "id": "level" } ]
        }
        """;

    public const string DimmerLua = """
        local proto = require("lib.proto")
        local M = {}
        local step = 1

        function M.init(cfg)
          step = cfg.step
        end

        function M.connect()
          plugin.set_dynamic_actions({ { id = "blackout", label = "Blackout" } })
        end

        function M.action(id, args)
          if id == "set_level" then
            plugin.set_variable("level", args.value)
            plugin.emit("level_changed", { value = args.value })
            return proto.scale(args.value, step)
          elseif id == "blackout" then
            plugin.set_variable("level", 0)
            return 0
          end
        end

        return M
        """;

    public const string ProtoLua = """
        local P = {}
        function P.scale(v, s) return v * s end
        return P
        """;

    public static Dictionary<string, string> DimmerFiles() => new()
    {
        ["plugin.json"] = DimmerManifest,
        ["main.lua"] = DimmerLua,
        ["lib/proto.lua"] = ProtoLua,
    };

    /// <summary>A zip holding the given files.</summary>
    public static byte[] Zip(IReadOnlyDictionary<string, string> files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, content) in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
                writer.Write(content);
            }
        }
        return ms.ToArray();
    }

    /// <summary>The package with one entry's content replaced.</summary>
    public static byte[] ReplaceEntry(byte[] package, string path, string content)
    {
        using var ms = new MemoryStream();
        ms.Write(package);
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true))
        {
            zip.GetEntry(path)!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
            writer.Write(content);
        }
        return ms.ToArray();
    }

    public static PluginPackageReader Reader() =>
        new(new Lazy<LuaScriptHost>(() => new LuaScriptHost(new PluginTestCommandBus())));

    /// <summary>A signed package and the signing key's public PEM.</summary>
    public static (byte[] Package, string PublicPem, string KeyId) Signed(byte[] package)
    {
        var (privatePem, publicPem, keyId) = PluginPackageCrypto.GenerateKeyPair();
        using var key = PluginPackageCrypto.ImportPrivateKeyPem(privatePem);
        return (PluginPackageCrypto.SignPackage(package, key), publicPem, keyId);
    }
}

/// <summary>A plugin manager over temp folders, as the host builds it.</summary>
internal sealed class PluginTestHost : IAsyncDisposable
{
    public PluginTestHost(PluginTempDir dir, bool requireSignature = false)
    {
        ShowDir = new ShowDataDirectory(dir.Sub("show"));
        TrustStore = new PluginTrustStore(dir.Sub("plugin-keys.json"));
        State = new LiteDbInteractiveStatePersistence(ShowDir, TimeSpan.FromMilliseconds(20));
        Manager = new PluginManager(dir.Sub("plugins"), ShowDir.For("plugin-state"), TrustStore,
            PluginTestPackages.Reader(), Registry, ShowDir, State, Publisher, ScriptRunner, requireSignature);
    }

    public EndpointRegistry Registry { get; } = new();
    public ShowDataDirectory ShowDir { get; }
    public PluginTrustStore TrustStore { get; }
    public LiteDbInteractiveStatePersistence State { get; }
    public PluginTestClusterPublisher Publisher { get; } = new();
    public PluginTestScriptRunner ScriptRunner { get; } = new();
    public PluginManager Manager { get; }

    /// <summary>Installs the package and registers the providers as PluginsHostedService does on a change.</summary>
    public async Task<InstalledPluginVersion> InstallAsync(byte[] package, params string[] grants)
    {
        var installed = await Manager.InstallAsync(new MemoryStream(package), grants);
        foreach (var provider in Manager.GetProviders()) Registry.RegisterProvider(provider);
        return installed;
    }

    public async Task<PluginEndpoint> CreateAsync(string pluginId, string name, Dictionary<string, object>? config = null) =>
        (PluginEndpoint)await Registry.CreateAsync(PluginManager.BuildProviderType(pluginId, "default"), name,
            config ?? new Dictionary<string, object>());

    public async ValueTask DisposeAsync()
    {
        foreach (var endpoint in Registry.GetAll().ToList()) await Registry.RemoveAsync(endpoint.Id);
        State.Dispose();
    }
}

/// <summary>Application lifetime whose ApplicationStarted a test fires.</summary>
internal sealed class PluginTestLifetime : Microsoft.Extensions.Hosting.IHostApplicationLifetime
{
    private readonly CancellationTokenSource _started = new();

    public CancellationToken ApplicationStarted => _started.Token;
    public CancellationToken ApplicationStopping => CancellationToken.None;
    public CancellationToken ApplicationStopped => CancellationToken.None;

    public void Start() => _started.Cancel();

    public void StopApplication() { }
}
