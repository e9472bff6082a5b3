using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using TelreLia.Core.Secrets;
using TelreLia.Plugins;
using TelreLia.Tests.Ai;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Plugins;

/// <summary>One program that only installs signed plugins (Plugins:RequireSignature=true).</summary>
public sealed class SignedPluginsServerFixture : IAsyncLifetime
{
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await TestServer.StartAsync(
        overrides: new Dictionary<string, string?> { ["Plugins:RequireSignature"] = "true" });

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public sealed class PluginsProgramTests(SignedPluginsServerFixture fixture) : IClassFixture<SignedPluginsServerFixture>
{
    private const string CounterId = "com.test.counter";

    private TestServer Server => fixture.Server;
    private HttpClient Http => Server.Http;

    [Fact]
    public async Task Job1_an_added_key_lets_its_package_install_and_the_instance_action_runs_by_command()
    {
        var (privatePem, publicPem, keyId) = PluginPackageCrypto.GenerateKeyPair();
        using var added = await Http.PostAsJsonAsync("/api/v1/plugins/keys", new { name = "Stage tools", publicKeyPem = publicPem });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        Assert.Equal(keyId, (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("keyId").GetString());
        var keys = await Http.GetFromJsonAsync<JsonElement>("/api/v1/plugins/keys");
        Assert.Contains(keys.EnumerateArray(), k => k.GetProperty("keyId").GetString() == keyId);

        var package = PluginTestPackages.Zip(PluginTestPackages.DimmerFiles());
        using var unsigned = await InstallAsync(package);
        Assert.Equal(HttpStatusCode.BadRequest, unsigned.StatusCode);
        Assert.Contains("Plugins:RequireSignature", await unsigned.Content.ReadAsStringAsync());
        Assert.Null(await PluginAsync(PluginTestPackages.DimmerId));

        using var signed = await InstallAsync(Sign(package, privatePem));
        Assert.Equal(HttpStatusCode.OK, signed.StatusCode);
        var installed = (await PluginAsync(PluginTestPackages.DimmerId))!.Value;
        Assert.True(installed.GetProperty("signed").GetBoolean());
        Assert.Equal(keyId, installed.GetProperty("signedByKeyId").GetString());

        await CreateInstanceAsync("dim1", "plugin:" + PluginTestPackages.DimmerId, new() { ["step"] = "2" });
        var result = await Server.CommandAsync("plugin.dim1.set_level", new { value = 5 });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal(10, result.GetProperty("data").GetDouble());

        // The instance's own route runs the same action; an action it lacks is refused.
        using var viaRoute = await Http.PostAsJsonAsync("/api/v1/plugins/instances/dim1/actions/set_level", new { value = 3 });
        Assert.Equal(6, (await viaRoute.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetDouble());
        using var missing = await Http.PostAsJsonAsync("/api/v1/plugins/instances/dim1/actions/strobe", new { });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
    }

    [Fact]
    public async Task Job2_an_emitted_instance_event_reaches_a_hub_client_and_a_subscribed_script()
    {
        await InstallSignedAsync(CounterPackage());
        await CreateInstanceAsync("quiz2", "plugin:" + CounterId);
        using var created = await Http.PostAsJsonAsync("/api/v1/scripts", new
        {
            name = "Counter watcher",
            code = "function onPluginEvent(instance, event, payload) return instance .. '/' .. event .. '/' .. payload.value end",
        });
        var scriptId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        await using var hub = await JoinedHubAsync("quiz2");
        var events = new List<string>();
        hub.Connection.On<string, JsonElement>("event", (id, payload) =>
        {
            lock (events) events.Add($"{id}={payload.GetProperty("value").GetDouble()}");
        });

        var result = await Server.CommandAsync("plugin.quiz2.increment");
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());

        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Has(events, "counter_changed=1"))));
        string? lastValue = null;
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            using var lastRun = await Http.GetAsync($"/api/v1/scripts/{scriptId}/last-run");
            if (lastRun.StatusCode != HttpStatusCode.OK) return false;
            lastValue = (await lastRun.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("value").ToString();
            return lastValue == "quiz2/counter_changed/1";
        }), lastValue);
        await Http.DeleteAsync($"/api/v1/scripts/{scriptId}");
    }

    [Fact]
    public async Task Job3_a_workspace_is_written_validated_packed_and_installed_and_a_chat_tool_call_writes_a_file()
    {
        var (privatePem, publicPem, _) = PluginPackageCrypto.GenerateKeyPair();
        await Http.PostAsJsonAsync("/api/v1/plugins/keys", new { name = "Builder", publicKeyPem = publicPem });
        using var create = await Http.PostAsJsonAsync("/api/v1/plugin-workspaces",
            new { name = "Lamp", pluginId = "com.test.lamp", template = "device" });
        Assert.Equal(HttpStatusCode.OK, create.StatusCode);
        var id = (await create.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        const string protocol = "local P = {}\nfunction P.handle(bytes) end\nfunction P.identify_command() return 'LAMP?\\r\\n' end\nreturn P\n";
        using var write = await Http.PutAsync($"/api/v1/plugin-workspaces/{id}/files/lib/protocol.lua", new StringContent(protocol));
        Assert.Equal(HttpStatusCode.NoContent, write.StatusCode);
        Assert.Equal(protocol, await Http.GetStringAsync($"/api/v1/plugin-workspaces/{id}/files/lib/protocol.lua"));

        using var validate = await Http.PostAsync($"/api/v1/plugin-workspaces/{id}/validate", null);
        Assert.True((await validate.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("valid").GetBoolean());

        using var pack = await Http.GetAsync($"/api/v1/plugin-workspaces/{id}/pack");
        Assert.Equal(HttpStatusCode.OK, pack.StatusCode);
        Assert.Equal("com.test.lamp-0.1.0.bpplugin", pack.Content.Headers.ContentDisposition!.FileNameStar);
        using var install = await InstallAsync(Sign(await pack.Content.ReadAsByteArrayAsync(), privatePem));
        Assert.Equal(HttpStatusCode.OK, install.StatusCode);
        Assert.Equal("0.1.0", (await PluginAsync("com.test.lamp"))!.Value.GetProperty("version").GetString());

        await using var api = await ChatCompletionsStandIn.StartAsync("sk-builder");
        await CreateInstanceAsync("builder-llm", "llm", new() { ["baseUrl"] = api.BaseUrl, ["apiKey"] = "sk-builder", ["model"] = "m" });
        using var bind = await Http.PutAsJsonAsync($"/api/v1/plugin-workspaces/{id}", new { llmEndpointId = "builder-llm" });
        Assert.Equal(HttpStatusCode.OK, bind.StatusCode);

        using var chat = await Http.PostAsJsonAsync($"/api/v1/plugin-workspaces/{id}/chat",
            new { message = """call write_file {"path":"lib/notes.lua","content":"return 'notes'"}""" });
        var turn = await chat.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(turn.GetProperty("ok").GetBoolean(), turn.ToString());
        Assert.StartsWith("Tool write_file returned", turn.GetProperty("text").GetString());
        Assert.Equal("return 'notes'", await Http.GetStringAsync($"/api/v1/plugin-workspaces/{id}/files/lib/notes.lua"));
        Assert.Contains(api.Requests[0]["tools"]!.AsArray(), t => t!["function"]!["name"]!.GetValue<string>() == "write_file");
        var transcript = await Http.GetFromJsonAsync<JsonElement>($"/api/v1/plugin-workspaces/{id}/chat");
        Assert.Equal(["user", "assistant", "tool", "assistant"],
            transcript.EnumerateArray().Select(m => m.GetProperty("role").GetString()));
    }

    [Fact]
    public async Task Job4_a_hub_client_joins_an_interactive_gets_its_state_and_a_put_of_state_reaches_it()
    {
        await InstallSignedAsync(CounterPackage());
        await CreateInstanceAsync("quiz4", "plugin:" + CounterId);
        // The projector key is made on create and kept when the instance is saved again.
        var key = await IaKeyAsync("quiz4");
        Assert.Matches("^[0-9a-f]{8}$", key);
        await CreateInstanceAsync("quiz4", "plugin:" + CounterId);
        Assert.Equal(key, await IaKeyAsync("quiz4"));

        await using var hub = await JoinedHubAsync("quiz4");
        Assert.Equal(0, hub.Joined.GetProperty("state").GetProperty("counter").GetDouble());
        Assert.Equal("Counter", hub.Joined.GetProperty("config").GetProperty("title").GetString());
        var changes = new List<string>();
        hub.Connection.On<string, JsonElement>("stateChanged", (key, value) =>
        {
            lock (changes) changes.Add($"{key}={value}");
        });

        using var put = await Http.PutAsJsonAsync("/api/v1/interactives/quiz4/state/counter", 7);
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Has(changes, "counter=7"))));
        var detail = await Http.GetFromJsonAsync<JsonElement>("/api/v1/interactives/quiz4");
        Assert.Equal(7, detail.GetProperty("state").GetProperty("counter").GetDouble());
        Assert.Single(detail.GetProperty("clients").EnumerateArray());

        using var page = await Http.GetAsync("/ia/quiz4/display/main");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Contains("data-testid=\"counter\"", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Keys_and_signatures_refuse_what_is_not_trusted_and_unknown_ids_are_404()
    {
        var package = PluginTestPackages.Zip(PluginTestPackages.DimmerFiles());
        var (privatePem, publicPem, keyId) = PluginPackageCrypto.GenerateKeyPair();

        using var stranger = await InstallAsync(Sign(package, privatePem));
        Assert.Equal(HttpStatusCode.BadRequest, stranger.StatusCode);
        Assert.Contains("not in this node's trust store", await stranger.Content.ReadAsStringAsync());

        await Http.PostAsJsonAsync("/api/v1/plugins/keys", new { name = "Temp", publicKeyPem = publicPem });
        var tampered = PluginTestPackages.ReplaceEntry(Sign(package, privatePem), "main.lua", "return {}");
        using var changed = await InstallAsync(tampered);
        Assert.Equal(HttpStatusCode.BadRequest, changed.StatusCode);
        Assert.Contains("does not verify", await changed.Content.ReadAsStringAsync());

        // A removed key no longer admits its packages.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"/api/v1/plugins/keys/{keyId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.DeleteAsync($"/api/v1/plugins/keys/{keyId}")).StatusCode);
        using var removed = await InstallAsync(Sign(package, privatePem));
        Assert.Equal(HttpStatusCode.BadRequest, removed.StatusCode);

        using var noPem = await Http.PostAsJsonAsync("/api/v1/plugins/keys", new { name = "Empty" });
        Assert.Equal(HttpStatusCode.BadRequest, noPem.StatusCode);
        using var badPem = await Http.PostAsJsonAsync("/api/v1/plugins/keys", new { name = "Junk", publicKeyPem = "not a key" });
        Assert.Equal(HttpStatusCode.BadRequest, badPem.StatusCode);
        using var notZip = await InstallAsync("not a package"u8.ToArray());
        Assert.Equal(HttpStatusCode.BadRequest, notZip.StatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/plugins/com.test.none")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.DeleteAsync("/api/v1/plugins/com.test.none")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/plugins/instances/none/logs")).StatusCode);
        using var noInstance = await Http.PostAsJsonAsync("/api/v1/plugins/instances/none/actions/x", new { });
        Assert.Equal(HttpStatusCode.NotFound, noInstance.StatusCode);
    }

    [Fact]
    public async Task Builder_rejects_bad_input_reports_an_invalid_tree_and_needs_an_llm_for_chat()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/plugin-workspaces/nothere")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync("/api/v1/plugin-workspaces/nothere/validate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/plugin-workspaces/nothere/files")).StatusCode);
        using var badId = await Http.PostAsJsonAsync("/api/v1/plugin-workspaces", new { name = "X", pluginId = "Not An Id" });
        Assert.Equal(HttpStatusCode.BadRequest, badId.StatusCode);
        using var badTemplate = await Http.PostAsJsonAsync("/api/v1/plugin-workspaces",
            new { name = "X", pluginId = "com.test.x", template = "game" });
        Assert.Equal(HttpStatusCode.BadRequest, badTemplate.StatusCode);

        using var create = await Http.PostAsJsonAsync("/api/v1/plugin-workspaces", new { name = "Broken", pluginId = "com.test.broken" });
        var id = (await create.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        using var misplaced = await Http.PutAsync($"/api/v1/plugin-workspaces/{id}/files/page.html", new StringContent("<p>"));
        Assert.Equal(HttpStatusCode.BadRequest, misplaced.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/v1/plugin-workspaces/{id}/files/page.html")).StatusCode);

        await Http.PutAsync($"/api/v1/plugin-workspaces/{id}/files/plugin.json", new StringContent("""{ "id": "com.test.broken" }"""));
        using var validate = await Http.PostAsync($"/api/v1/plugin-workspaces/{id}/validate", null);
        var report = await validate.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(report.GetProperty("valid").GetBoolean());
        Assert.NotEmpty(report.GetProperty("errors").EnumerateArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync($"/api/v1/plugin-workspaces/{id}/pack")).StatusCode);

        using var noLlm = await Http.PostAsJsonAsync($"/api/v1/plugin-workspaces/{id}/chat", new { message = "hello" });
        Assert.Equal(HttpStatusCode.BadRequest, noLlm.StatusCode);
        using var empty = await Http.PostAsJsonAsync($"/api/v1/plugin-workspaces/{id}/chat", new { message = " " });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"/api/v1/plugin-workspaces/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.DeleteAsync($"/api/v1/plugin-workspaces/{id}")).StatusCode);
    }

    [Fact]
    public async Task Interactives_keep_their_key_rule_and_refuse_unknown_ids_surfaces_and_unjoined_clients()
    {
        await InstallSignedAsync(CounterPackage());
        // A posted projector key is not taken: the server makes its own.
        await CreateInstanceAsync("quiz-key", "plugin:" + CounterId, new() { ["iaKey"] = "s3cret", ["iaKeyRequired"] = "1" });
        var key = (await IaKeyAsync("quiz-key"))!;
        Assert.NotEqual("s3cret", key);

        Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync("/ia/quiz-key/display/main")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync("/ia/quiz-key/display/main?k=wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync($"/ia/quiz-key/display/main?k={key}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync($"/ia/quiz-key/admin/host?k={key}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/ia/quiz-key/display/side?k={key}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/ia/quiz-key/files/../../plugin-keys.json")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/ia/nobody/display/main")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/v1/interactives/nobody")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PutAsJsonAsync("/api/v1/interactives/nobody/state/counter", 1)).StatusCode);

        await using var connection = Connect();
        await connection.StartAsync();
        await Assert.ThrowsAsync<HubException>(() => connection.InvokeAsync<JsonElement>("Join", "quiz-key", "display", "main", null));
        await Assert.ThrowsAsync<HubException>(() => connection.InvokeAsync<JsonElement>("Join", "nobody", "display", "main", null));
        await Assert.ThrowsAsync<HubException>(() => connection.InvokeAsync("SetState", "quiz-key", "counter", 3));
        var joined = await connection.InvokeAsync<JsonElement>("Join", "quiz-key", "admin", "host", key);
        Assert.Equal("admin", joined.GetProperty("role").GetString());
        await connection.InvokeAsync("SetState", "quiz-key", "counter", 3);
        var detail = await Http.GetFromJsonAsync<JsonElement>("/api/v1/interactives/quiz-key");
        Assert.Equal(3, detail.GetProperty("state").GetProperty("counter").GetDouble());
    }

    [Fact]
    public async Task An_interactives_folder_password_is_kept_as_a_secret_and_deleted_with_its_endpoint()
    {
        var files = PluginWorkspaceTemplates.GetFiles(PluginWorkspaceTemplates.Interactive, "com.test.slides", "Slides").ToDictionary();
        files["plugin.json"] = files["plugin.json"].Replace("\"setupSchema\": [",
            "\"setupSchema\": [ { \"key\": \"folderPath\", \"label\": \"Folder\", \"type\": \"text\" },");
        await InstallSignedAsync(PluginTestPackages.Zip(files));
        await CreateInstanceAsync("slides1", "plugin:com.test.slides");

        using var put = await Http.PutAsJsonAsync("/api/v1/interactives/slides1/config",
            new { folderPath = "smb://stage:p%40ss@nas.local/media" });
        Assert.Equal("smb://nas.local/media", (await put.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("folderPath").GetString());
        var reference = (await Http.GetFromJsonAsync<JsonElement>("/api/v1/endpoints/slides1"))
            .GetProperty("properties").GetProperty(InteractiveConfig.FolderPasswordProperty).GetString();
        var secrets = Server.Get<ISecretStore>();
        Assert.Equal("p@ss", secrets.Resolve(reference));

        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync("/api/v1/endpoints/slides1")).StatusCode);
        Assert.Null(secrets.Resolve(reference));
    }

    [Fact]
    public async Task A_broadcast_for_one_role_reaches_only_that_role_and_the_plugin_sees_its_clients()
    {
        await InstallSignedAsync(StagePackage());
        await CreateInstanceAsync("stage1", "plugin:com.test.stage");

        await using var display = await JoinedHubAsync("stage1");
        await using var admin = Connect();
        await admin.StartAsync();
        await admin.InvokeAsync<JsonElement>("Join", "stage1", "admin", "host", null);
        var seenByDisplay = new List<string>();
        var seenByAdmin = new List<string>();
        display.Connection.On<string, JsonElement>("broadcast", (topic, payload) => { lock (seenByDisplay) seenByDisplay.Add($"{topic} {payload}"); });
        admin.On<string, JsonElement>("broadcast", (topic, payload) => { lock (seenByAdmin) seenByAdmin.Add($"{topic} {payload}"); });

        Assert.Equal(2, (await Server.CommandAsync("plugin.stage1.increment")).GetProperty("data").GetDouble());
        await display.Connection.InvokeAsync("SendEvent", "stage1", "ping", new { });

        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Has(seenByAdmin, """everyone {"n":2}"""))));
        Assert.True(await TestServer.WaitUntilAsync(() => Task.FromResult(Has(seenByDisplay, """everyone {"n":2}"""))));
        Assert.Contains("""admins {"from":"display","event":"ping"}""", seenByAdmin);
        // The server sends in order on one connection: the admin-only message would have come first.
        Assert.DoesNotContain(seenByDisplay, m => m.StartsWith("admins"));
    }

    [Fact]
    public async Task A_plugin_runs_a_stored_script_with_its_data_and_logs_a_missing_one()
    {
        using var created = await Http.PostAsJsonAsync("/api/v1/scripts", new { id = "stage-greeter", name = "Greeter", code = "return 'hello ' .. args.from" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        await InstallSignedAsync(StagePackage());
        await CreateInstanceAsync("stage2", "plugin:com.test.stage");

        Assert.True((await Server.CommandAsync("plugin.stage2.reset")).GetProperty("success").GetBoolean());

        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            using var lastRun = await Http.GetAsync("/api/v1/scripts/stage-greeter/last-run");
            return lastRun.StatusCode == HttpStatusCode.OK
                   && (await lastRun.Content.ReadFromJsonAsync<JsonElement>()) is var run
                   && run.GetProperty("value").GetString() == "hello stage" && run.GetProperty("source").GetString() == "plugin";
        }));
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Http.GetStringAsync("/api/v1/plugins/instances/stage2/logs")).Contains("Script 'stage-missing' not found")));
        await Http.DeleteAsync("/api/v1/scripts/stage-greeter");
    }

    private static bool Has(List<string> seen, string item)
    {
        lock (seen) return seen.Contains(item);
    }

    private static byte[] CounterPackage() => PluginTestPackages.Zip(
        PluginWorkspaceTemplates.GetFiles(PluginWorkspaceTemplates.Interactive, CounterId, "Counter"));

    /// <summary>An interactive whose client events broadcast to admins and to all, and whose reset runs scripts.</summary>
    private static byte[] StagePackage()
    {
        var files = PluginWorkspaceTemplates.GetFiles(PluginWorkspaceTemplates.Interactive, "com.test.stage", "Stage").ToDictionary();
        files["main.lua"] = """
            local M = {}
            function M.init(cfg) end
            function M.connect() end
            function M.client_event(role, event, payload, client)
              interactive.broadcast("admins", { from = role, event = event }, "admin")
              interactive.broadcast("everyone", { n = #interactive.clients() })
            end
            function M.action(id, args)
              if id == "reset" then
                plugin.run_script("stage-greeter", { from = "stage" })
                plugin.run_script("stage-missing")
              end
              return #interactive.clients()
            end
            return M
            """;
        return PluginTestPackages.Zip(files);
    }

    private static byte[] Sign(byte[] package, string privatePem)
    {
        using var key = PluginPackageCrypto.ImportPrivateKeyPem(privatePem);
        return PluginPackageCrypto.SignPackage(package, key);
    }

    private Task<HttpResponseMessage> InstallAsync(byte[] package) =>
        Http.PostAsync("/api/v1/plugins", new ByteArrayContent(package));

    /// <summary>Adds a fresh key and installs the package signed with it.</summary>
    private async Task InstallSignedAsync(byte[] package)
    {
        var (privatePem, publicPem, _) = PluginPackageCrypto.GenerateKeyPair();
        (await Http.PostAsJsonAsync("/api/v1/plugins/keys", new { name = "Test", publicKeyPem = publicPem })).EnsureSuccessStatusCode();
        using var install = await InstallAsync(Sign(package, privatePem));
        Assert.Equal(HttpStatusCode.OK, install.StatusCode);
    }

    private async Task<JsonElement?> PluginAsync(string id)
    {
        using var response = await Http.GetAsync($"/api/v1/plugins/{id}");
        return response.StatusCode == HttpStatusCode.OK ? await response.Content.ReadFromJsonAsync<JsonElement>() : null;
    }

    private async Task CreateInstanceAsync(string id, string providerType, Dictionary<string, string>? properties = null)
    {
        using var response = await Http.PostAsJsonAsync("/api/v1/endpoints",
            new { id, providerType, name = id, autoStart = true, properties = properties ?? [] });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<string?> IaKeyAsync(string id) =>
        (await Http.GetFromJsonAsync<JsonElement>($"/api/v1/endpoints/{id}")).GetProperty("properties").GetProperty("iaKey").GetString();

    private HubConnection Connect() =>
        new HubConnectionBuilder().WithUrl(Server.BaseUrl + "/hubs/interactive").Build();

    private async Task<JoinedHub> JoinedHubAsync(string systemId)
    {
        var connection = Connect();
        await connection.StartAsync();
        var joined = await connection.InvokeAsync<JsonElement>("Join", systemId, "display", "main", null);
        return new JoinedHub(connection, joined);
    }

    private sealed record JoinedHub(HubConnection Connection, JsonElement Joined) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => Connection.DisposeAsync();
    }
}
