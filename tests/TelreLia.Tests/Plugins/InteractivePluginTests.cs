using System.Text.Json;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Storage;
using TelreLia.Io.Storage;
using TelreLia.Plugins;

namespace TelreLia.Tests.Plugins;

public class InteractivePluginTests
{
    private static PluginInteractiveDef Schema() => PluginManifest.Parse("""
        {
          "interactive": {
            "setupSchema": [
              { "key": "title", "type": "text", "default": "Quiz" },
              { "key": "seconds", "type": "number", "default": 10, "min": 1, "max": 60 },
              { "key": "shuffle", "type": "toggle" },
              { "key": "mode", "type": "select", "options": ["round", "final"], "default": "round" },
              { "key": "teams", "type": "list", "itemFields": [ { "key": "name", "type": "text" } ] }
            ]
          }
        }
        """).Interactive!;

    [Fact]
    public void Merge_LayersIncomingOverCurrentOverDefaults_AndCoercesToTheSchema()
    {
        var schema = Schema();
        var current = InteractiveConfig.Parse(schema, """{ "title": "Pub quiz", "seconds": 30, "stale": 1 }""");
        Assert.False(current.ContainsKey("stale"));

        var merged = InteractiveConfig.Merge(schema, current, new Dictionary<string, object?>
        {
            ["seconds"] = "500",
            ["shuffle"] = "yes",
            ["mode"] = "bonus",
            ["teams"] = new List<object?> { new Dictionary<string, object?> { ["name"] = "Red" }, "junk" },
        });

        Assert.Equal("Pub quiz", merged["title"]);
        Assert.Equal(60.0, merged["seconds"]);
        Assert.Equal(true, merged["shuffle"]);
        Assert.Equal("round", merged["mode"]);
        var team = (Dictionary<string, object?>)Assert.Single((List<object?>)merged["teams"]!)!;
        Assert.Equal("Red", team["name"]);
        Assert.Equal(true, team["enabled"]);
        Assert.Equal(8, ((string)team["id"]!).Length);

        Assert.Equal(InteractiveConfig.BuildDefaults(schema)["seconds"], InteractiveConfig.Parse(schema, "{ not json")["seconds"]);
    }

    [Fact]
    public void MediaFolderResolver_ResolvesALocalFolderForListing()
    {
        using var dir = new PluginTempDir();
        var media = Directory.CreateDirectory(dir.Sub("media")).FullName;
        File.WriteAllText(Path.Combine(media, "clip.mp4"), "x");
        File.WriteAllText(Path.Combine(media, "photo.JPG"), "x");
        File.WriteAllText(Path.Combine(media, "notes.txt"), "x");
        File.WriteAllText(Path.Combine(media, ".hidden.png"), "x");
        var resolver = new MediaFolderResolver(new SmbMountService(new SystemDataDirectory(dir.Sub("system"))),
            new PluginTestSecretStore());

        var folder = resolver.Resolve(new Dictionary<string, object> { ["folderPath"] = media }, new Dictionary<string, string>(),
            out var error);

        Assert.Null(error);
        var items = InteractiveMediaFolder.List(folder!);
        Assert.Equal(["clip.mp4:video", "photo.JPG:image"], items.Select(i => $"{i.Path}:{i.Kind}").Order().ToArray());
        Assert.Equal(Path.Combine(media, "clip.mp4"), InteractiveMediaFolder.ResolveFile(folder!, "clip.mp4"));
        Assert.Null(InteractiveMediaFolder.ResolveFile(folder!, "../media/clip.mp4"));

        Assert.Null(resolver.Resolve(new Dictionary<string, object> { ["folderPath"] = dir.Sub("gone") },
            new Dictionary<string, string>(), out error));
        Assert.Contains("does not exist", error);
        Assert.Null(resolver.Resolve(new Dictionary<string, object>(), new Dictionary<string, string>(), out error));
        Assert.Null(error);
    }

    [Fact]
    public void FolderSecrets_MoveTheSmbPasswordIntoTheSecretStore()
    {
        var secrets = new PluginTestSecretStore();
        var config = new Dictionary<string, object?> { ["folderPath"] = "smb://stage:p%40ss@nas.local/media/show 1" };
        var properties = new Dictionary<string, string>();

        InteractiveFolderSecrets.RedactInPlace(config, properties, secrets);

        Assert.Equal("smb://nas.local/media/show%201", config["folderPath"]);
        Assert.Equal("stage", config["folderUsername"]);
        Assert.Equal("p@ss", secrets.Resolve(properties[InteractiveConfig.FolderPasswordProperty]));

        InteractiveFolderSecrets.Delete(new EndpointConfig("e1", "plugin:x", "Show", false, properties), secrets);
        Assert.Empty(secrets.Values);
    }

    [Fact]
    public async Task InteractiveState_IsPersistedAcrossInstanceRestarts()
    {
        using var dir = new PluginTempDir();
        await using var host = new PluginTestHost(dir);
        await host.InstallAsync(PluginTestPackages.Zip(
            PluginWorkspaceTemplates.GetFiles(PluginWorkspaceTemplates.Interactive, "com.test.counter", "Counter")));
        var properties = new Dictionary<string, object> { [InteractiveConfig.PersistStateProperty] = "true" };

        var first = await host.CreateAsync("com.test.counter", "Counter", properties);
        first.AssignId("counter-1");
        var changes = new List<string>();
        first.InteractiveStateChanged += (_, e) => { lock (changes) changes.Add($"{e.Key}={e.Value}"); };
        await first.OpenAsync();
        Assert.Equal(0.0, first.InteractiveState["counter"]);
        Assert.True((await first.InvokeActionAsync("increment", [])).Success);
        Assert.True((await first.InvokeActionAsync("increment", [])).Success);
        Assert.Equal(["counter=1", "counter=2"], changes);
        Assert.Equal("Counter", first.InteractiveConfigSnapshot["title"]);
        await first.CloseAsync();

        var second = await host.CreateAsync("com.test.counter", "Counter", properties);
        second.AssignId("counter-1");
        await second.OpenAsync();
        Assert.Equal(2.0, second.InteractiveState["counter"]);

        // Turning persistence off forgets the stored state.
        second.SetInteractiveStatePersistence(false);
        Assert.Null(host.State.Load("counter-1"));
        await second.CloseAsync();
    }
}
