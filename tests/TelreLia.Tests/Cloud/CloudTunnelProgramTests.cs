/*
 * Runs the real program in the Testing environment against a memory-mode CloudTunnelHub and checks
 * the tunnel from both ends. The fixture starts the hub, seeds a server key and starts the program
 * with Cloud overrides that point at the hub. xUnit shares that one fixture across the class, so
 * each test here that uses it first waits until both sides report the connection. Relayed requests
 * reach the program's own HTTP routes, and program events arrive as StateChanged RPCs. Two tests
 * start their own hosts to check a refused key and which environments honour Cloud:Url.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Services.Cloud.Client;
using TelreLia.Services.Cloud.Data.Model;
using TelreLia.Services.Cloud.Tunnel;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Cloud;

/// <summary>A memory-mode tunnel host and a program (Testing environment) configured to connect to it.</summary>
public sealed class CloudTunnelProgramFixture : IAsyncLifetime
{
    internal CloudTunnelHub Hub { get; private set; } = null!;
    internal ServerKey Key { get; private set; } = null!;
    internal string Plaintext { get; private set; } = "";
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The hub starts first because its bound port goes into the program's Cloud:Url.
        Hub = await CloudTunnelHub.StartAsync();
        (Key, Plaintext) = await CloudTestServices.AddServerKeyAsync(Hub.Services);
        // The plaintext key reaches the program as configuration, and the hub later hashes it to
        // find the stored key.
        Server = await TestServer.StartAsync(overrides: CloudOverrides(Hub, Plaintext), environment: "Testing");
    }

    /// <summary>
    /// Cloud:Url takes the hub's host and port with an http scheme, not the ws tunnel URI itself.
    /// </summary>
    internal static Dictionary<string, string?> CloudOverrides(CloudTunnelHub hub, string serverKey) => new()
    {
        ["Cloud:Enabled"] = "true",
        ["Cloud:Url"] = $"http://{hub.TunnelUri.Authority}",
        ["Cloud:ServerKey"] = serverKey,
    };

    public async Task DisposeAsync()
    {
        // The program is disposed before the hub, so its tunnel client ends while the hub is still
        // up.
        await Server.DisposeAsync();
        await Hub.DisposeAsync();
    }
}

public sealed class CloudTunnelProgramTests(CloudTunnelProgramFixture fixture) : IClassFixture<CloudTunnelProgramFixture>
{
    private TestServer Server => fixture.Server;

    /// <summary>
    /// Online means both sides agree: the hub's router sees the key, and the program's
    /// CloudTunnelSessionTrust holds a session.
    /// </summary>
    private async Task<bool> OnlineAsync(CloudTunnelHub hub, string keyId) =>
        await hub.Get<ITunnelRouter>().IsOnlineAsync(keyId) && Server.Get<CloudTunnelSessionTrust>().HasSession;

    /// <summary>
    /// Relayed bodies travel base64-encoded, so they are decoded before being parsed as JSON.
    /// </summary>
    private static JsonElement Body(HttpProxyResponse response) =>
        JsonDocument.Parse(Convert.FromBase64String(response.BodyBase64!)).RootElement;

    [Fact]
    public async Task A_relayed_endpoint_list_comes_back_from_the_program()
    {
        // The endpoint is created through the program's local HTTP client, so finding it in the
        // relayed list shows the tunnel reaches the same state.
        using var created = await Server.Http.PostAsJsonAsync("/api/v1/endpoints",
            new { id = "tunnel-probe", providerType = "mcp-client", name = "Tunnel probe", autoStart = false, properties = new { } });
        created.EnsureSuccessStatusCode();
        Assert.True(await TestServer.WaitUntilAsync(() => OnlineAsync(fixture.Hub, fixture.Key.Id)));

        var response = await fixture.Hub.Get<ITunnelRouter>().HttpProxyAsync(fixture.Key.Id,
            new HttpProxyRequest { Method = "GET", Path = "/api/v1/endpoints" });

        Assert.Equal(200, response.StatusCode);
        Assert.StartsWith("application/json", response.Headers!["Content-Type"]);
        // The relayed response carries the whole body at once, and the test requires that no
        // Transfer-Encoding header comes back with it.
        Assert.False(response.Headers.ContainsKey("Transfer-Encoding"));
        var probe = Assert.Single(Body(response).EnumerateArray(), e => e.GetProperty("id").GetString() == "tunnel-probe");
        Assert.Equal("Tunnel probe", probe.GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_timecode_change_arrives_on_the_tunnel_as_StateChanged()
    {
        Assert.True(await TestServer.WaitUntilAsync(() => OnlineAsync(fixture.Hub, fixture.Key.Id)));
        // Fetches the hub-side connection so its inbound handler can be observed.
        Assert.True(fixture.Hub.Get<ITunnelConnectionRegistry>().TryGetLocal(fixture.Key.Id, out var connection));
        var seen = new ConcurrentQueue<(JsonElement Request, string Reply)>();
        var inner = connection!.InboundRpcHandler!;
        // The wrapper calls the original handler and only records each request with its serialized
        // reply, so the program still gets its normal answers.
        connection.InboundRpcHandler = async (frame, ct) =>
        {
            var reply = await inner(frame, ct);
            seen.Enqueue((frame.Payload!.Value, JsonSerializer.Serialize(reply)));
            return reply;
        };

        // The goto on the new slot is what the wait below expects to surface as a tick for that
        // slot.
        var slot = (await Server.CommandAsync("timecode.create", new { name = "Tunnel clock" })).GetProperty("data").GetProperty("id").GetString();
        var moved = await Server.CommandAsync("timecode.goto", new { slot, tc = "01:02:03:04" });
        Assert.True(moved.GetProperty("success").GetBoolean());

        (JsonElement Request, string Reply) tick = default;
        // Polls the recorded frames for a StateChanged whose payload names the timecodeSlotTicked
        // resource and this slot's id, and keeps the match in tick.
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(seen.Any(s =>
        {
            var p = s.Request.GetProperty("payload");
            if (s.Request.GetProperty("method").GetString() != TunnelRpcMethods.StateChanged
                || p.GetProperty("resource").GetString() != "timecodeSlotTicked" || p.GetProperty("id").GetString() != slot)
                return false;
            tick = s;
            return true;
        }))));
        // The frame payload is { method, payload }, and the event's own data sits one level
        // further down, in payload.payload.
        Assert.Equal("Tunnel clock", tick.Request.GetProperty("payload").GetProperty("payload").GetProperty("name").GetString());
        // The hub's answer to the event is serialized and compared as text.
        Assert.Equal("""{"ok":true}""", tick.Reply);
    }

    [Fact]
    public async Task Relayed_errors_and_other_methods_are_answered_not_dropped()
    {
        Assert.True(await TestServer.WaitUntilAsync(() => OnlineAsync(fixture.Hub, fixture.Key.Id)));
        var router = fixture.Hub.Get<ITunnelRouter>();

        var missing = await router.HttpProxyAsync(fixture.Key.Id, new HttpProxyRequest { Method = "GET", Path = "/api/v1/endpoints/no-such-endpoint" });
        // The program's 404 comes back as the relayed status rather than as a tunnel failure.
        Assert.Equal(404, missing.StatusCode);

        // A relayed POST carries its body and headers through to the program's route.
        var run = await router.HttpProxyAsync(fixture.Key.Id, new HttpProxyRequest
        {
            Method = "POST",
            Path = "/api/v1/commands/timecode.create",
            Headers = new() { ["Content-Type"] = "application/json" },
            BodyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"name":"Relayed clock"}""")),
        });
        Assert.Equal(200, run.StatusCode);
        Assert.Equal("Relayed clock", Body(run).GetProperty("data").GetProperty("name").GetString());

        // Command is not served by the program on this path, so the reply is an error payload
        // naming the method instead of a timeout.
        var other = await router.RpcAsync(fixture.Key.Id, TunnelRpcMethods.Command, JsonSerializer.SerializeToElement(new { id = "timecode.list" }));
        Assert.Equal("Unsupported method 'Command'", other.Payload!.Value.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_dropped_tunnel_is_connected_again()
    {
        Assert.True(await TestServer.WaitUntilAsync(() => OnlineAsync(fixture.Hub, fixture.Key.Id)));
        var registry = fixture.Hub.Get<ITunnelConnectionRegistry>();
        Assert.True(registry.TryGetLocal(fixture.Key.Id, out var dropped));

        // Disposing the hub-side connection drops the tunnel from the cloud end.
        await dropped!.DisposeAsync();

        // Success needs a different connection object that has completed Hello and is online on
        // both sides. A longer wait is allowed because the client must notice the drop and
        // reconnect.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            registry.TryGetLocal(fixture.Key.Id, out var live) && !ReferenceEquals(live, dropped) && live.Hello is not null
            && await OnlineAsync(fixture.Hub, fixture.Key.Id), 15));
        // Only Path is set, so the request goes out with HttpProxyRequest's default method.
        var relayed = await fixture.Hub.Get<ITunnelRouter>().HttpProxyAsync(fixture.Key.Id, new HttpProxyRequest { Path = "/api/v1/health" });
        Assert.Equal("ok", Body(relayed).GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_wrong_server_key_is_refused_and_the_program_keeps_running()
    {
        // A separate hub and program keep the wrong key from disturbing the shared fixture's
        // connection.
        await using var hub = await CloudTunnelHub.StartAsync();
        var (key, plaintext) = await CloudTestServices.AddServerKeyAsync(hub.Services);
        // The key string matches no stored hash, so the hub answers 401.
        await using var server = await TestServer.StartAsync(
            overrides: CloudTunnelProgramFixture.CloudOverrides(hub, "sk-not-a-key"), environment: "Testing");

        var health = await server.Http.GetFromJsonAsync<JsonElement>("/api/v1/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.True((await server.CommandAsync("timecode.create", new { name = "Offline clock" })).GetProperty("success").GetBoolean());
        // Local routes and commands still work while the hub reports the key offline and the
        // program holds no session.
        Assert.False(await hub.Get<ITunnelRouter>().IsOnlineAsync(key.Id));
        Assert.False(server.Get<CloudTunnelSessionTrust>().HasSession);

        // The client keeps rechecking: the right key saved in the server settings connects it.
        var settings = (await server.Http.GetFromJsonAsync<JsonObject>("/api/v1/settings"))!;
        // Saving the right key through the settings API is enough, and the running client picks it
        // up without a restart.
        settings["cloudServerKey"] = plaintext;
        using var saved = await server.Http.PutAsJsonAsync("/api/v1/settings", settings);
        saved.EnsureSuccessStatusCode();
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            await hub.Get<ITunnelRouter>().IsOnlineAsync(key.Id) && server.Get<CloudTunnelSessionTrust>().HasSession, 15));
    }

    [Fact]
    public async Task Only_development_and_testing_honour_the_cloud_url_override()
    {
        // The Testing fixture was started with Cloud:Url, and the cloud settings report it back.
        var honoured = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/settings/cloud");
        Assert.Equal($"http://{fixture.Hub.TunnelUri.Authority}", honoured.GetProperty("url").GetString());

        // In Production the override is ignored, leaving CloudDefaults.Url, and without
        // Cloud:Enabled the cloud stays off.
        await using var production = await TestServer.StartAsync(
            overrides: new Dictionary<string, string?> { ["Cloud:Url"] = "http://127.0.0.1:1" }, environment: "Production");
        var ignored = await production.Http.GetFromJsonAsync<JsonElement>("/api/v1/settings/cloud");
        Assert.Equal(CloudDefaults.Url, ignored.GetProperty("url").GetString());
        Assert.False(ignored.GetProperty("enabled").GetBoolean());

        // Without Cloud:Url an untouched settings row leaves the build default; a saved CloudUrl is honoured.
        await using var development = await TestServer.StartAsync(environment: "Development");
        // This host was started with no overrides, so the settings row is untouched and the
        // default is reported.
        Assert.Equal(CloudDefaults.Url, (await development.Http.GetFromJsonAsync<JsonElement>("/api/v1/settings/cloud")).GetProperty("url").GetString());
        var settings = (await development.Http.GetFromJsonAsync<JsonObject>("/api/v1/settings"))!;
        settings["cloudUrl"] = "http://127.0.0.1:2";
        (await development.Http.PutAsJsonAsync("/api/v1/settings", settings)).EnsureSuccessStatusCode();
        // A cloudUrl saved through the settings API replaces the default on the next read.
        Assert.Equal("http://127.0.0.1:2", (await development.Http.GetFromJsonAsync<JsonElement>("/api/v1/settings/cloud")).GetProperty("url").GetString());
    }
}
