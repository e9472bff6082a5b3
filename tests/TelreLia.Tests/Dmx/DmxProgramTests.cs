/*
 * Drives DMX, flow graphs and bridge pairing through a running server from ShowServerFixture. It
 * uses HTTP, the command channel and OSC the way a client would, and watches Art-Net and OSC
 * traffic on loopback UDP. All tests in the class share one fixture, so universes, scenes and
 * endpoints carry over between tests, which is why endpoint ids are made unique. Helpers at the
 * end create endpoints and flows, send OSC and read the next Art-DMX frame for one universe. The
 * collection attribute keeps these tests from running beside the other tests that use the Art-Net
 * port.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using TelreLia.Io.Dmx;
using TelreLia.Io.Network;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Dmx;

/// <summary>DMX, DMX flows and Hue driven through the started program.</summary>
[Collection("Dmx Art-Net port")]
public sealed class DmxProgramTests(ShowServerFixture fixture) : IClassFixture<ShowServerFixture>
{
    private TestServer Server => fixture.Server;

    [Fact]
    public async Task Channels_are_read_back_and_a_captured_scene_recalls_them()
    {
        // Channels in the request are numbered from 1, while the array read back by Universe is
        // 0-based, so channel 1 is element 0.
        var set = await Server.Http.PostAsJsonAsync("/api/v1/dmx/universes/3/channels",
            new { channels = new Dictionary<int, int> { [1] = 200, [2] = 100 } });
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        Assert.Equal([200, 100], (await Universe(3)).Take(2));

        // The scene is captured from the current values, so it holds 200 and 100.
        Assert.Equal(HttpStatusCode.OK, (await Server.Http.PostAsJsonAsync("/api/v1/dmx/scenes", new { name = "warm" })).StatusCode);
        // Sets one channel through the command path instead of HTTP; its reply carries a success
        // flag.
        var cleared = await Server.CommandAsync("dmx.set", new { universe = 3, channel = 1, value = 0 });
        Assert.True(cleared.GetProperty("success").GetBoolean());
        Assert.Equal(0, (await Universe(3))[0]);

        // Recall puts the captured 200 back over the channel that was cleared to 0.
        Assert.Equal(HttpStatusCode.OK, (await Server.Http.PostAsync("/api/v1/dmx/scenes/warm/recall", null)).StatusCode);
        Assert.Equal([200, 100], (await Universe(3)).Take(2));
        var scenes = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/dmx/scenes");
        Assert.Contains(scenes.EnumerateArray(), s => s.GetProperty("name").GetString() == "warm");
    }

    [Fact]
    public async Task A_patch_sends_its_switched_input_to_an_ArtNet_output_on_loopback()
    {
        // ReuseAddress lets the listener share port 6454, the standard Art-Net port, with other
        // sockets on the host.
        using var listener = new UdpClient();
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Client.Bind(new IPEndPoint(IPAddress.Loopback, 6454));
        // The new endpoint sends universe 7 to loopback, where the listener waits.
        var output = await AddEndpointAsync("artnet-out", new() { ["universe"] = "7", ["targetIp"] = "127.0.0.1" });

        var patch = await Server.Http.PostAsJsonAsync("/api/v1/dmx/patches", new
        {
            name = "Stage feed",
            outputId = output,
            outputUniverse = 7,
            mergeMode = 3, // Backup: only the active input reaches the output
            inputs = new[]
            {
                new { sourceId = "direct", sourceUniverse = 5, isBackup = true },
                new { sourceId = "scene", sourceUniverse = 5, isBackup = true },
            },
        });
        var patchId = (await patch.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // Switching makes direct the active input of the backup patch; the response lists each
        // input with its isActive flag.
        var switched = await Server.Http.PostAsJsonAsync($"/api/v1/dmx/patches/{patchId}/switch", new { input = "direct" });
        var inputs = (await switched.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("inputs").EnumerateArray().ToList();
        Assert.True(inputs.Single(i => i.GetProperty("sourceId").GetString() == "direct").GetProperty("isActive").GetBoolean());

        // This body shape sets a single channel, unlike the channels map used earlier; channel 10
        // shows up at index 9 of the frame.
        await Server.Http.PostAsJsonAsync("/api/v1/dmx/universes/5/channels", new { channel = 10, value = 77 });
        var frame = await NextArtDmxAsync(listener, 7);
        Assert.Equal(77, frame[9]);

        await Server.Http.PostAsJsonAsync($"/api/v1/dmx/patches/{patchId}/switch", new { input = "scene" });
        await Server.Http.PostAsJsonAsync("/api/v1/dmx/universes/5/channels", new { channel = 10, value = 99 });
        // Once the scene input is active, the 99 written directly no longer reaches the output,
        // and the scene input holds 0 on channel 10.
        Assert.Equal(0, (await NextArtDmxAsync(listener, 7))[9]);
    }

    [Fact]
    public async Task A_flow_graph_activated_over_http_sends_osc_when_a_virtual_console_crosses_its_trigger()
    {
        // Port 0 lets the system choose a free port, which is then written into the SendOsc node's
        // config.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)receiver.Client.LocalEndPoint!).Port;
        var console = await AddEndpointAsync("virtual-dmx", new() { ["universe"] = "9" });

        // The console feeds a rising-edge trigger on channel 1 at 128. Its trigger port and
        // passthrough port both feed the OSC node, which adds the value of channel 2 to the
        // message.
        var id = await AddFlowAsync(new
        {
            name = "Cue on fader",
            nodes = new object[]
            {
                new { id = "in", label = "Console", type = "UniverseInput", config = new { endpointId = console } },
                new { id = "go", label = "Go", type = "DmxTrigger", config = new { channel = 1, threshold = 128, triggerMode = "risingEdge" } },
                new { id = "osc", label = "Cue", type = "SendOsc", config = new { host = "127.0.0.1", port, oscAddress = "/cue/go", includeChannels = "2" } },
            },
            connections = new[]
            {
                Link("in", "out", "go", "in"), Link("go", "trigger", "osc", "trigger"), Link("go", "passthrough", "osc", "in"),
            },
        });
        // Saving a flow does not start it; the graph runs only after this activate call.
        var activated = await Server.Http.PostAsync($"/api/v1/dmx/flows/{id}/activate", null);
        Assert.Equal(HttpStatusCode.OK, activated.StatusCode);

        // The console is moved as a desk would over OSC: channel 2 to 42, then the go fader up.
        await SendOscAsync($"/bpss/dmx/virtual/{console}/set-bulk", 2, 42, 1, 255);

        // The wait is capped at ten seconds, so a missing send fails the test instead of hanging
        // it.
        var datagram = await receiver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var message = OscMessage.Parse(datagram.Buffer)!;
        Assert.Equal("/cue/go", message.Address);
        // The arguments are the trigger channel's value, 255, followed by the value 42 that the
        // bulk message set on channel 2.
        Assert.Equal([255, 42], message.Arguments.Select(Convert.ToInt32));
        var channels = (await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/dmx/virtual/{console}")).GetProperty("channels");
        // The console's HTTP view shows that the OSC bulk set reached it.
        Assert.Equal(255, channels[0].GetInt32());
    }

    [Fact]
    public async Task Invalid_dmx_input_and_unknown_ids_are_refused()
    {
        // Nodes with no config are accepted, so this graph activates.
        var valid = await AddFlowAsync(new
        {
            name = "Through",
            nodes = new[]
            {
                new { id = "a", label = "A", type = "UniverseInput" },
                new { id = "b", label = "B", type = "OutputSink" },
            },
            connections = new[] { Link("a", "out", "b", "in") },
        });
        Assert.Equal(HttpStatusCode.OK, (await Server.Http.PostAsync($"/api/v1/dmx/flows/{valid}/activate", null)).StatusCode);
        // Two Script nodes wired into each other form a cycle, which is refused at activation.
        var loopGraph = new
        {
            name = "Loop",
            nodes = new[]
            {
                new { id = "x", label = "X", type = "Script" },
                new { id = "y", label = "Y", type = "Script" },
            },
            connections = new[] { Link("x", "out", "y", "in"), Link("y", "out", "x", "in") },
        };
        // Saving the looped graph succeeds; the cycle is only rejected when the graph is
        // activated.
        var loop = await AddFlowAsync(loopGraph);
        var refused = await Server.Http.PostAsync($"/api/v1/dmx/flows/{loop}/activate", null);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var validation = await refused.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(validation.GetProperty("isValid").GetBoolean());
        Assert.Contains(validation.GetProperty("errors").EnumerateArray(), e => e.GetString()!.StartsWith("Cycle detected"));
        // Nor can the running graph be updated into it; the running graph stays active as it was.
        Assert.Equal(HttpStatusCode.BadRequest, (await Server.Http.PutAsJsonAsync($"/api/v1/dmx/flows/{valid}", loopGraph)).StatusCode);
        var running = await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/dmx/flows/{valid}");
        Assert.True(running.GetProperty("isActive").GetBoolean());
        Assert.Equal("Through", running.GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PostAsync("/api/v1/dmx/flows/none/activate", null)).StatusCode);

        // Channel 513 lies past the 512 channels of a universe.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await Server.Http.PostAsJsonAsync("/api/v1/dmx/universes/1/channels", new { channel = 513, value = 1 })).StatusCode);
        // A body with no value is refused.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await Server.Http.PostAsJsonAsync("/api/v1/dmx/universes/1/channels", new { channel = 1 })).StatusCode);
        // The command path reports the bad channel 0 through its success flag rather than an HTTP
        // status.
        Assert.False((await Server.CommandAsync("dmx.set", new { universe = 1, channel = 0, value = 1 })).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.GetAsync("/api/v1/dmx/universes/4242")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PostAsync("/api/v1/dmx/scenes/none/recall", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.DeleteAsync("/api/v1/dmx/scenes/none")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.GetAsync("/api/v1/dmx/virtual/none")).StatusCode);
        Assert.False((await Server.CommandAsync("dmx.scene.recall", new { name = "none" })).GetProperty("success").GetBoolean());

        // A patch that names an output that does not exist is still created and returns an id.
        var patch = await Server.Http.PostAsJsonAsync("/api/v1/dmx/patches", new
        {
            name = "Lone",
            outputId = "nowhere",
            inputs = new[] { new { sourceId = "direct" } },
        });
        var patchId = (await patch.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // Switching to a source the patch does not list is a bad request, while an unknown patch
        // id is not found.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await Server.Http.PostAsJsonAsync($"/api/v1/dmx/patches/{patchId}/switch", new { input = "elsewhere" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound,
            (await Server.Http.PostAsJsonAsync("/api/v1/dmx/patches/none/switch", new { input = "direct" })).StatusCode);
        // The first delete answers NoContent, and a second delete of the same id finds nothing.
        Assert.Equal(HttpStatusCode.NoContent, (await Server.Http.DeleteAsync($"/api/v1/dmx/patches/{patchId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.DeleteAsync($"/api/v1/dmx/patches/{patchId}")).StatusCode);
    }

    [Fact]
    public async Task A_hue_bridge_is_paired_and_its_area_started_and_stopped()
    {
        // The bridge runs locally for this test and is disposed when the test ends.
        await using var bridge = await HueBridgeStandIn.StartAsync();
        bridge.AddArea("area-1", "Stage wash", 0, 1);

        // Until the link button is pressed, pairing fails and sets the linkButtonNotPressed flag.
        var early = await (await Server.Http.PostAsJsonAsync("/api/v1/hue/pair", new { bridge = bridge.HostAndPort }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(early.GetProperty("success").GetBoolean());
        Assert.True(early.GetProperty("linkButtonNotPressed").GetBoolean());
        Assert.Equal("link button not pressed", early.GetProperty("error").GetString());
        bridge.LinkButtonPressed = true;
        var paired = await (await Server.Http.PostAsJsonAsync("/api/v1/hue/pair", new { bridge = bridge.HostAndPort }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(paired.GetProperty("success").GetBoolean());
        // The returned appKey authorises the area calls that follow.
        var appKey = paired.GetProperty("appKey").GetString()!;
        Assert.False(string.IsNullOrEmpty(paired.GetProperty("clientKey").GetString()));

        var areasUrl = $"/api/v1/hue/areas?bridge={bridge.HostAndPort}&appKey={appKey}";
        var area = Assert.Single((await Server.Http.GetFromJsonAsync<JsonElement>(areasUrl)).EnumerateArray());
        Assert.Equal("Stage wash", area.GetProperty("name").GetString());
        // The area lists the channel ids it was given when it was added to the bridge.
        Assert.Equal([0, 1], area.GetProperty("channelIds").EnumerateArray().Select(c => c.GetInt32()));

        var body = new { bridge = bridge.HostAndPort, appKey };
        Assert.Equal(HttpStatusCode.OK, (await Server.Http.PostAsJsonAsync("/api/v1/hue/areas/area-1/start", body)).StatusCode);
        Assert.Equal("active", await AreaStatus(areasUrl));
        Assert.Equal(HttpStatusCode.OK, (await Server.Http.PostAsJsonAsync("/api/v1/hue/areas/area-1/stop", body)).StatusCode);
        Assert.Equal("inactive", await AreaStatus(areasUrl));

        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PostAsJsonAsync("/api/v1/hue/areas/none/start", body)).StatusCode);
        // Starting an area without an appKey is a bad request, and so is pairing with no bridge
        // named.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await Server.Http.PostAsJsonAsync("/api/v1/hue/areas/area-1/start", new { bridge = bridge.HostAndPort })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Server.Http.PostAsJsonAsync("/api/v1/hue/pair", new { })).StatusCode);
    }

    /// <summary>
    /// Reads the status of the first listed area; this test adds only one area.
    /// </summary>
    private async Task<string> AreaStatus(string areasUrl)
        => (await Server.Http.GetFromJsonAsync<JsonElement>(areasUrl))[0].GetProperty("status").GetString()!;

    private async Task<int[]> Universe(int number)
        => (await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/dmx/universes/{number}"))
            .GetProperty("channels").EnumerateArray().Select(c => c.GetInt32()).ToArray();

    private async Task<string> AddEndpointAsync(string providerType, Dictionary<string, string> properties)
    {
        // Eight hex characters of a new GUID keep endpoint ids unique on the shared server.
        var id = providerType + "-" + Guid.NewGuid().ToString("N")[..8];
        var response = await Server.Http.PostAsJsonAsync("/api/v1/endpoints",
            new { id, providerType, name = id, autoStart = true, properties });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return id;
    }

    private async Task<string> AddFlowAsync(object graph)
    {
        var response = await Server.Http.PostAsJsonAsync("/api/v1/dmx/flows", graph);
        // The flow API answers a successful creation with Created and returns the new id in the
        // body.
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The property names match the JSON fields that the flow API reads for a connection.
    /// </summary>
    private static object Link(string from, string fromPort, string to, string toPort)
        => new { sourceNodeId = from, sourcePortId = fromPort, targetNodeId = to, targetPortId = toPort };

    private async Task SendOscAsync(string address, params object[] args)
    {
        using var udp = new UdpClient();
        // Messages go to the program's OSC port on loopback.
        await udp.SendAsync(OscMessage.Create(address, args).ToBytes(), new IPEndPoint(IPAddress.Loopback, Server.OscPort));
    }

    /// <summary>The DMX data of the next Art-DMX packet for <paramref name="universe"/>.</summary>
    private static async Task<byte[]> NextArtDmxAsync(UdpClient listener, int universe)
    {
        // The deadline covers the whole wait, so a missing packet ends the test with a
        // cancellation instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var datagram = await listener.ReceiveAsync(cts.Token);
            // Packets of other types or for other universes are skipped until a matching Art-DMX
            // frame arrives.
            if (ArtNetPacket.Parse(datagram.Buffer) is ArtDmxPacket dmx && dmx.Universe == universe)
                return dmx.DmxData;
        }
    }
}
