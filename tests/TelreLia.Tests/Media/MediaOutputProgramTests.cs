using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using TelreLia.Core.Endpoints;
using TelreLia.Core.Storage;
using TelreLia.Io.Media.Ingest;
using TelreLia.Plugins;
using TelreLia.Tests.IntercomE2E;
using TelreLia.Tests.Plugins;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Media;

/// <summary>
/// The program with its intercom, and the NDI and OMT stand-in (stubs/NdiOmtRuntime, built beside the tests) in its
/// show's bin/ndi and bin/omt folders, where the providers look (nothing process-wide). The stand-in writes each
/// source's latest frame into <see cref="Frames"/>, which it reads from the native environment.
/// </summary>
public sealed class MediaOutputServerFixture : IAsyncLifetime
{
    public TestServer Server { get; private set; } = null!;
    public string Frames { get; } = Directory.CreateTempSubdirectory("telrelia-frames-").FullName;

    public async Task InitializeAsync()
    {
        Assert.Equal(0, setenv("TELRELIA_VIDEO_STANDIN_FRAMES", Frames, 1));
        Server = await IntercomServerFixture.StartIntercomAsync(dataDir =>
        {
            var manifest = new ShowManifestStore(new SystemDataDirectory(dataDir));
            var bin = Path.Combine(manifest.GetShowRoot(manifest.EnsureMigratedAndReady()), "bin");
            foreach (var (folder, file) in new[] { ("ndi", "libndi.so"), ("omt", "libomt.so") })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "NdiOmtRuntime", file),
                    Path.Combine(Directory.CreateDirectory(Path.Combine(bin, folder)).FullName, file));
        });
        var enabled = await Server.CommandAsync("intercom.enable");
        Assert.True(enabled.GetProperty("success").GetBoolean(), enabled.ToString());
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Frames, true);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

public sealed class MediaOutputProgramTests(MediaOutputServerFixture fixture) : IClassFixture<MediaOutputServerFixture>
{
    private TestServer Server => fixture.Server;

    [Fact]
    public async Task An_interactive_goes_out_over_ndi_and_omt_and_ndi_ingest_and_egress_carry_it_through_a_room()
    {
        var files = PluginWorkspaceTemplates.GetFiles(PluginWorkspaceTemplates.Interactive, "com.test.wall", "Wall").ToDictionary();
        // The page repaints a corner every 50 ms, as a live page does, so the screencast keeps sending frames.
        files["assets/display.html"] = "<!doctype html><html><body style=\"margin:0;height:100vh;background:rgb(0,128,255)\">"
            + "<div id=\"tick\" style=\"width:8px;height:8px\"></div><script>let n = 0;"
            + "setInterval(() => tick.style.background = n++ % 2 ? 'white' : 'black', 50);</script></body></html>";
        using (var install = await Server.Http.PostAsync("/api/v1/plugins", new ByteArrayContent(PluginTestPackages.Zip(files))))
            Assert.Equal(HttpStatusCode.OK, install.StatusCode);
        await PostAsync("wall", "plugin:com.test.wall", new());
        var size = new Dictionary<string, string>
        {
            ["systemId"] = "wall", ["sourceName"] = "Wall", ["browserWidth"] = "640", ["browserHeight"] = "360",
            ["outputWidth"] = "640", ["outputHeight"] = "360", ["frameRate"] = "15",
        };

        foreach (var (provider, protocol) in new[] { ("interactive-ndi-out", "ndi"), ("interactive-omt-out", "omt") })
        {
            await PostAsync("wall-" + protocol, provider, size);
            Assert.True(await HealthIsAsync("wall-" + protocol, h => h.State == EndpointHealthState.Healthy && h.Message.Contains($"via {protocol.ToUpperInvariant()}")));
            Assert.True(await ShowsThePageAsync($"{protocol}-Wall.ppm", 640, 360), $"{protocol}-Wall.ppm does not show the page");
        }

        // NDI ingest takes the program's own NDI output into a room; NDI egress sends that room out again.
        await PostAsync("wall-in", "webrtc-ingest-ndi", new() { ["ndiSource"] = "Wall", ["roomName"] = "wall-room" });
        Assert.True(await HealthIsAsync("wall-in", h => h.State == EndpointHealthState.Healthy && h.Message == "Publishing Wall → wall-room"));
        await PostAsync("wall-again", "webrtc-egress-ndi", new() { ["ndiName"] = "Wall again", ["roomName"] = "wall-room" });
        Assert.True(await HealthIsAsync("wall-again", h => h.State == EndpointHealthState.Healthy && h.Message.StartsWith("NDI 'Wall again' ")));
        Assert.True(await ShowsThePageAsync("ndi-Wall_again.ppm", 1280, 720), "ndi-Wall_again.ppm does not show the page");

        // A stopped output takes its source off the network.
        var discovery = Server.Get<NdiDiscovery>();
        Assert.Contains("Wall", discovery.ListSources(TimeSpan.Zero).Select(s => s.Name));
        using (var stop = await Server.Http.PostAsync("/api/v1/endpoints/wall-ndi/stop", null))
            Assert.Equal(HttpStatusCode.OK, stop.StatusCode);
        Assert.DoesNotContain("Wall", discovery.ListSources(TimeSpan.Zero).Select(s => s.Name));
    }

    [Fact]
    public async Task An_output_for_an_unknown_interactive_or_an_undeclared_surface_is_refused()
    {
        var files = PluginWorkspaceTemplates.GetFiles(PluginWorkspaceTemplates.Interactive, "com.test.board", "Board").ToDictionary();
        using (var install = await Server.Http.PostAsync("/api/v1/plugins", new ByteArrayContent(PluginTestPackages.Zip(files))))
            Assert.Equal(HttpStatusCode.OK, install.StatusCode);
        await PostAsync("board", "plugin:com.test.board", new());

        var unknown = await PostAsync("nobody-out", "interactive-omt-out", new() { ["systemId"] = "nobody" }, HttpStatusCode.BadRequest);
        Assert.Equal("Interactive 'nobody' not found", unknown.GetProperty("error").GetString());
        var side = await PostAsync("side-out", "interactive-omt-out", new() { ["systemId"] = "board", ["surfaceId"] = "side" },
            HttpStatusCode.BadRequest);
        Assert.Equal("Display surface 'side' not declared on interactive 'board'", side.GetProperty("error").GetString());
    }

    private Task<JsonElement> PostAsync(string id, string providerType, Dictionary<string, string> properties,
        HttpStatusCode expected = HttpStatusCode.OK) =>
        IntercomProgramTests.SendAsync(Server, HttpMethod.Post, "/api/v1/endpoints",
            new { id, providerType, name = id, autoStart = true, properties }, expected);

    private Task<bool> HealthIsAsync(string id, Func<(EndpointHealthState State, string Message), bool> wanted) =>
        TestServer.WaitUntilAsync(async () =>
        {
            var health = await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/endpoints/{id}/health");
            return wanted(((EndpointHealthState)health.GetProperty("state").GetInt32(), health.GetProperty("message").GetString() ?? ""));
        }, 30);

    /// <summary>Waits until the frame file has the given size and the page's colour at its centre.</summary>
    private Task<bool> ShowsThePageAsync(string file, int width, int height) => TestServer.WaitUntilAsync(async () =>
    {
        var path = Path.Combine(fixture.Frames, file);
        if (!File.Exists(path)) return false;
        var ppm = await File.ReadAllBytesAsync(path);
        var header = Encoding.ASCII.GetString(ppm, 0, 20).Split('\n');
        var dims = header[1].Split(' ').Select(int.Parse).ToArray();
        var offset = string.Join('\n', header[..3]).Length + 1 + ((dims[1] / 2) * dims[0] + dims[0] / 2) * 3;
        return header[0] == "P6" && dims[0] == width && dims[1] == height && ppm[offset] < 10 && ppm[offset + 1] is > 118 and < 138 && ppm[offset + 2] > 245;
    }, 30);
}
