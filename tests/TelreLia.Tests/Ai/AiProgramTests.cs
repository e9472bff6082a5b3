/*
 * End-to-end tests drive a running program over HTTP and its command route to check its AI
 * features. They cover llm endpoints running registry commands as tools, listing and aborting
 * sessions, and a conversation shared by the llm.send command and Lua show.llm. They also cover an
 * mcp-client endpoint pointed at the program's own MCP route, tool-policy filtering, refusals of
 * unknown ids and bad input, and a voice-llm endpoint that hears the sound device.
 * AiProgramFixture starts the chat-completions server before the program, so its BaseUrl exists
 * when llm endpoints are created, and disposes them in reverse order. All AiProgramTests share
 * that one server, so each test uses its own endpoint ids and clock names and checks with Contains
 * rather than counts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Tests.Audio;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Ai;

/// <summary>One program plus the chat-completions stand-in its llm endpoints point at.</summary>
public sealed class AiProgramFixture : IAsyncLifetime
{
    /// <summary>
    /// Given both to the chat server, which answers any other bearer token with 401, and to every
    /// endpoint CreateLlmAsync makes, so the two must match.
    /// </summary>
    public const string ApiKey = "sk-show";

    /// <summary>
    /// Set in InitializeAsync before any test runs, hence the null! initial values here and on
    /// Server.
    /// </summary>
    internal ChatCompletionsStandIn Chat { get; private set; } = null!;
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Chat = await ChatCompletionsStandIn.StartAsync(ApiKey);
        Server = await TestServer.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await Chat.DisposeAsync();
    }
}

/// <summary>
/// State such as endpoints, saved scripts, timecode slots and recorded chat requests builds up
/// across every test in this class, because the fixture is shared.
/// </summary>
public sealed class AiProgramTests(AiProgramFixture fixture) : IClassFixture<AiProgramFixture>
{
    private TestServer Server => fixture.Server;

    /// <summary>
    /// Posts with autoStart true, and puts the response body in the failure message so a rejected
    /// endpoint shows why.
    /// </summary>
    private async Task CreateEndpointAsync(string id, string providerType, Dictionary<string, string> properties)
    {
        using var response = await Server.Http.PostAsJsonAsync("/api/v1/endpoints",
            new { id, providerType, name = id, autoStart = true, properties });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The tool policy travels as a raw JSON string property, and the endpoint is pointed at the
    /// fixture's chat server with the matching key.
    /// </summary>
    private Task CreateLlmAsync(string id, string toolPolicy) => CreateEndpointAsync(id, "llm", new()
    {
        ["baseUrl"] = fixture.Chat.BaseUrl, ["apiKey"] = AiProgramFixture.ApiKey, ["model"] = "show-model", ["toolPolicy"] = toolPolicy,
    });

    /// <summary>
    /// Expects 200 even when the prompt itself fails; the abort test relies on this and reads ok
    /// false from a 200 reply.
    /// </summary>
    private async Task<JsonElement> PromptAsync(string endpoint, string message)
    {
        using var response = await Server.Http.PostAsJsonAsync($"/api/v1/ai/{endpoint}/prompt", new { message });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<string> SaveScriptAsync(string name, string code, bool aiEnabled)
    {
        using var response = await Server.Http.PostAsJsonAsync("/api/v1/scripts", new { name, code, aiEnabled });
        response.EnsureSuccessStatusCode();
        // Returns the id the server assigned, which later run and tool calls refer to.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Reads the name of each entry in the data array that timecode.list returns.
    /// </summary>
    private async Task<List<string>> SlotNamesAsync() =>
        (await Server.CommandAsync("timecode.list")).GetProperty("data").EnumerateArray()
            .Select(s => s.GetProperty("name").GetString()!).ToList();

    [Fact]
    public async Task A_prompt_over_http_runs_a_registry_command_as_a_tool()
    {
        // Mode all offers every tool, and the chat server only asks for a tool it was offered, so
        // timecode_create must be in the list.
        await CreateLlmAsync("chat-tools", """{"mode":"all"}""");

        // The chat server turns "call NAME {json}" into a tool call, the program runs the command
        // and sends the result back as a tool message, and the chat server answers "Tool NAME
        // returned ...".
        var reply = await PromptAsync("chat-tools", """call timecode_create {"name":"AI clock"}""");

        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        Assert.StartsWith("Tool timecode_create returned {", reply.GetProperty("text").GetString());
        // The new slot proves the tool call reached the command registry and did not only produce
        // text.
        Assert.Contains("AI clock", await SlotNamesAsync());
    }

    [Fact]
    public async Task A_running_session_is_listed_and_aborted()
    {
        // The long sleep keeps the tool call running while the test polls for the session and
        // aborts it.
        var nap = await SaveScriptAsync("Nap", "show.sleep(20000) return 'woke'", aiEnabled: true);
        await CreateLlmAsync("chat-sessions", """{"mode":"all"}""");

        // Deliberately not awaited: the prompt stays pending while the script tool runs.
        var prompt = PromptAsync("chat-sessions", $$"""call script_run {"scriptId":"{{nap}}"}""");
        JsonElement running = default;
        // Waiting for toolCalls equal to 1 means the script tool has started, not just the first
        // chat request.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            var sessions = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/ai/sessions?endpoint=chat-sessions");
            running = sessions.EnumerateArray().FirstOrDefault(s => s.GetProperty("state").GetString() == "running" && s.GetProperty("toolCalls").GetInt32() == 1);
            return running.ValueKind == JsonValueKind.Object;
        }));
        var id = running.GetProperty("id").GetString();

        var abort = await Server.Http.PostAsync($"/api/v1/ai/sessions/{id}/abort", null);
        Assert.True((await abort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("aborted").GetBoolean());

        // The prompt finishes within 10 seconds, long before the sleep would end, because the
        // abort cut the session short.
        var reply = await prompt.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Aborted", reply.GetProperty("error").GetString());
        var after = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/ai/sessions?endpoint=chat-sessions");
        // The session list reports the lowercase state aborted for the same id.
        Assert.Equal("aborted", Assert.Single(after.EnumerateArray(), s => s.GetProperty("id").GetString() == id).GetProperty("state").GetString());
        // A finished session is not aborted again.
        var again = await Server.Http.PostAsync($"/api/v1/ai/sessions/{id}/abort", null);
        Assert.False((await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("aborted").GetBoolean());
    }

    [Fact]
    public async Task Llm_send_by_command_and_show_llm_in_lua_share_a_conversation()
    {
        // Mode none offers no tools, so every message is echoed back with a count of user
        // messages.
        await CreateLlmAsync("chat-send", """{"mode":"none"}""");

        var sent = await Server.CommandAsync("llm.send", new { endpoint = "chat-send", message = "hello", conversation = "desk" });
        Assert.True(sent.GetProperty("success").GetBoolean(), sent.ToString());
        // A count of 1 shows the new desk conversation held only this message.
        Assert.Equal("You said 'hello'; 1 user message(s) so far.", sent.GetProperty("data").GetProperty("text").GetString());

        // aiEnabled is false because this script is run directly over HTTP, not offered as a tool;
        // it names the same endpoint and conversation.
        var script = await SaveScriptAsync("Ask desk", "local r = show.llm('chat-send'):prompt('again', { conversation = 'desk' }) return r.text", aiEnabled: false);
        using var run = await Server.Http.PostAsync($"/api/v1/scripts/{script}/run", null);
        var result = await run.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // A count of 2 shows the Lua prompt joined the history started by the llm.send command.
        Assert.Equal("You said 'again'; 2 user message(s) so far.", result.GetProperty("value").GetString());

        var reset = await Server.CommandAsync("llm.reset", new { endpoint = "chat-send", conversation = "desk" });
        Assert.True(reset.GetProperty("success").GetBoolean());
        using var cleared = await Server.Http.GetAsync("/api/v1/ai/chat-send/conversations/desk");
        // After llm.reset the conversation is gone entirely, so reading it gives 404 rather than
        // an empty history.
        Assert.Equal(HttpStatusCode.NotFound, cleared.StatusCode);

        var unknown = await Server.CommandAsync("llm.send", new { endpoint = "no-such-llm", message = "hello" });
        // The command route reports an unknown endpoint as error text instead of an HTTP status.
        Assert.Equal("LLM endpoint 'no-such-llm' not found", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task An_mcp_client_on_the_programs_own_mcp_route_lists_and_calls_its_tools()
    {
        // The client's serverUrl is this program's own MCP route, so its tools are the program's
        // own commands.
        await CreateEndpointAsync("self-mcp", "mcp-client", new()
        {
            ["serverUrl"] = Server.BaseUrl + "/api/v1/mcp", ["requestTimeoutSeconds"] = "10", ["refreshIntervalSeconds"] = "0",
        });

        var tools = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/mcp-clients/self-mcp/tools");
        // Tools seen through MCP carry the same underscore names as those offered to llm
        // endpoints.
        Assert.Contains(tools.EnumerateArray(), t => t.GetProperty("name").GetString() == "timecode_create");

        // The JSON body is the tool's arguments object.
        using var call = await Server.Http.PostAsJsonAsync("/api/v1/mcp-clients/self-mcp/tools/timecode_create", new { name = "MCP clock" });
        var called = await call.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(called.GetProperty("isError").GetBoolean(), called.ToString());
        Assert.Contains("MCP clock", called.GetProperty("text").GetString());
        // The slot proves the call went through the MCP route into the registry.
        Assert.Contains("MCP clock", await SlotNamesAsync());

        using var missing = await Server.Http.PostAsJsonAsync("/api/v1/mcp-clients/self-mcp/tools/no_such_tool", new { });
        // An unknown tool is a 404 on the client route, while the MCP route itself answers with
        // isError inside a JSON-RPC result, as the last test shows.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task The_tool_policy_limits_the_tools_offered_and_gates_show_llm()
    {
        // Only asker is AI-enabled; the gated endpoint it calls is created afterwards, which is
        // fine because the script runs only later.
        await SaveScriptAsync("asker", "return show.llm('gated'):prompt('hi').text", aiEnabled: true);
        await SaveScriptAsync("hidden helper", "return 1", aiEnabled: false);
        // The custom policy allows one command plus all scripts; hidden helper is still not
        // offered because its aiEnabled is false.
        await CreateLlmAsync("gated", """{"mode":"custom","commands":["timecode.list"],"allScripts":true}""");

        var refused = await PromptAsync("gated", """call timecode_create {"name":"Gated clock"}""");
        // timecode_create is not offered, so the chat server echoes the message instead of asking
        // for the tool.
        Assert.Equal("""You said 'call timecode_create {"name":"Gated clock"}'; 1 user message(s) so far.""", refused.GetProperty("text").GetString());
        Assert.DoesNotContain("Gated clock", await SlotNamesAsync());
        // The last recorded chat request is the one this prompt sent; its tools array shows what
        // the policy let through.
        var offered = ((JsonArray)fixture.Chat.Requests[^1]["tools"]!).Select(t => t!["function"]!["name"]!.GetValue<string>()).ToList();
        Assert.Contains("timecode_list", offered);
        Assert.Contains("script_asker", offered);
        Assert.DoesNotContain("timecode_create", offered);
        Assert.DoesNotContain("script_hidden_helper", offered);

        // The script runs as the assistant, whose policy does not allow llm.send.
        var gated = await PromptAsync("gated", "call script_asker {}");
        // ok is true because the prompt completed; the script's failure comes back inside the tool
        // result text.
        Assert.True(gated.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Tool script_asker returned {\"error\":", gated.GetProperty("text").GetString());
        Assert.Contains("llm.send", gated.GetProperty("text").GetString());
        Assert.Contains("is not allowed by this assistant", gated.GetProperty("text").GetString());
    }

    [Fact]
    public async Task Unknown_ids_and_bad_input_are_refused()
    {
        // This llm endpoint exists so the last path below checks that an existing id of the wrong
        // type is also 404 on the mcp-clients route.
        await CreateLlmAsync("chat-errors", """{"mode":"none"}""");
        foreach (var (method, path) in new[]
                 {
                     ("POST", "/api/v1/ai/no-such-llm/prompt"), ("POST", "/api/v1/ai/no-such-llm/abort"),
                     ("GET", "/api/v1/ai/no-such-llm/conversations/desk"), ("POST", "/api/v1/ai/sessions/no-such-session/abort"),
                     ("GET", "/api/v1/ai/voice/no-such-voice/status"), ("POST", "/api/v1/ai/voice/no-such-voice/stop"),
                     ("GET", "/api/v1/mcp-clients/no-such-client/tools"), ("GET", "/api/v1/mcp-clients/chat-errors/tools"),
                 })
        {
            // POST requests carry a valid message body, so any 404 comes from the unknown id
            // rather than bad input; GET requests send no body.
            using var request = new HttpRequestMessage(new HttpMethod(method), path)
            {
                Content = method == "POST" ? JsonContent.Create(new { message = "hi" }) : null,
            };
            using var response = await Server.Http.SendAsync(request);
            // The message names the method and path so a failure shows which route misbehaved.
            Assert.True(response.StatusCode == HttpStatusCode.NotFound, $"{method} {path}: {response.StatusCode}");
        }

        // A message of only whitespace on an existing endpoint is a 400, not a 404.
        using var empty = await Server.Http.PostAsJsonAsync("/api/v1/ai/chat-errors/prompt", new { message = " " });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        using var noVoice = await Server.Http.PutAsJsonAsync("/api/v1/ai/voice/no-such-voice/routes/mic", new { enabled = false });
        Assert.Equal(HttpStatusCode.NotFound, noVoice.StatusCode);
        var route = await Server.CommandAsync("voice.route", new { endpoint = "no-such-voice", source = "mic" });
        Assert.Equal("Voice endpoint 'no-such-voice' not found", route.GetProperty("error").GetString());
    }

    [Fact]
    public async Task The_mcp_route_accepts_notifications_and_answers_errors_in_json_rpc()
    {
        // A JSON-RPC notification has no id, so the route answers 202 Accepted with no result.
        using var notification = await Server.Http.PostAsJsonAsync("/api/v1/mcp", new { jsonrpc = "2.0", method = "notifications/initialized" });
        Assert.Equal(HttpStatusCode.Accepted, notification.StatusCode);

        using var unknown = await Server.Http.PostAsJsonAsync("/api/v1/mcp", new { jsonrpc = "2.0", id = 7, method = "resources/list" });
        var error = (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error");
        // -32601 is the JSON-RPC code for an unknown method.
        Assert.Equal(-32601, error.GetProperty("code").GetInt32());

        // The anonymous member is spelled @params because params is a C# keyword.
        using var call = await Server.Http.PostAsJsonAsync("/api/v1/mcp", new
        {
            jsonrpc = "2.0", id = 8, method = "tools/call", @params = new { name = "no_such_tool", arguments = new { } },
        });
        var result = (await call.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result");
        // A failing tool call is still a JSON-RPC result, with isError set and the message as its
        // first content text.
        Assert.True(result.GetProperty("isError").GetBoolean());
        Assert.Equal("Unknown tool: no_such_tool", result.GetProperty("content")[0].GetProperty("text").GetString());
    }
}

/// <summary>Hears the program's own playback on the stand-in sound device, so it runs with the other device users.</summary>
[Collection(nameof(AudioSoundDeviceCollection))]
public sealed class AiVoiceDeviceProgramTests
{
    [Fact]
    public async Task Speech_on_a_voice_route_opens_a_session_that_stop_ends()
    {
        var dir = AudioTestSupport.NewTempDir();
        // Both the realtime voice server and the program are disposed by await using when the test
        // ends.
        await using var realtime = await RealtimeVoiceStandIn.StartAsync();
        await using var server = await TestServer.StartAsync();
        // The voice-llm endpoint lists the local input endpoint as its input source and is pointed
        // at the realtime server's URL.
        foreach (var (id, type, properties) in new[]
                 {
                     ("voice-mic", "local-audio-input", new Dictionary<string, string>()),
                     ("voice-desk", "voice-llm", new Dictionary<string, string>
                     {
                         ["apiKey"] = "voice-key", ["model"] = "voice-model", ["provider"] = "openai", ["realtimeUrl"] = realtime.Url,
                         ["inputSourceIds"] = "voice-mic", ["maxSessionSeconds"] = "120", ["keepWarmSeconds"] = "60", ["silenceTimeoutSeconds"] = "60",
                     }),
                 })
        {
            using var created = await server.Http.PostAsJsonAsync("/api/v1/endpoints", new { id, providerType = type, name = id, autoStart = true, properties });
            Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        }
        Task<JsonElement> StatusAsync() => server.Http.GetFromJsonAsync<JsonElement>("/api/v1/ai/voice/voice-desk/status");
        // Waits until the mic route is attached, so the tap is in place before playback starts.
        Assert.True(await TestServer.WaitUntilAsync(async () => (await StatusAsync()).GetProperty("routes")[0].GetProperty("attached").GetBoolean()));

        using var form = new MultipartFormDataContent();
        // The WAV that AudioTestSupport.WriteWav produces is uploaded to the audio library and
        // later played by the name speech.
        var wav = new ByteArrayContent(await File.ReadAllBytesAsync(
            AudioTestSupport.WriteWav(Path.Combine(dir, "speech.wav"), 48000, 2, 0.5f, (300, 1))));
        wav.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(wav, "file", "speech.wav");
        (await server.Http.PostAsync("/api/v1/audio/library", form)).EnsureSuccessStatusCode();
        Assert.True((await server.CommandAsync("audio.play", new { file = "speech" })).GetProperty("success").GetBoolean());
        // Playing the file on the sound device lets the mic hear it, and that speech opens a
        // session; up to 15 is allowed for this wait.
        Assert.True(await TestServer.WaitUntilAsync(async () => (await StatusAsync()).GetProperty("sessionActive").GetBoolean(), 15));
        // Each recorded connection is the request path with query plus the authorization header,
        // showing the model and key the endpoint used.
        Assert.Equal("/v1/realtime?model=voice-model | Bearer voice-key", realtime.Connections[0]);

        // Playback ends and the route goes off first, so nothing the mic hears opens another session.
        Assert.True((await server.CommandAsync("audio.stop_all")).GetProperty("success").GetBoolean());
        using var off = await server.Http.PutAsJsonAsync("/api/v1/ai/voice/voice-desk/routes/voice-mic", new { enabled = false });
        // Disabling a route answers 204, and the status then shows it neither enabled nor
        // attached.
        Assert.Equal(HttpStatusCode.NoContent, off.StatusCode);
        var route = (await StatusAsync()).GetProperty("routes")[0];
        Assert.False(route.GetProperty("enabled").GetBoolean() || route.GetProperty("attached").GetBoolean());

        using var stop = await server.Http.PostAsync("/api/v1/ai/voice/voice-desk/stop", null);
        Assert.True((await stop.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("stopped").GetBoolean());
        Assert.False((await StatusAsync()).GetProperty("sessionActive").GetBoolean());
        // A second stop through the voice.stop command reports stopped false because no session is
        // left.
        Assert.False((await server.CommandAsync("voice.stop", new { endpoint = "voice-desk" })).GetProperty("data").GetProperty("stopped").GetBoolean());

        // Re-enabling through the command route re-attaches the route, as the next check shows.
        var on = await server.CommandAsync("voice.route", new { endpoint = "voice-desk", source = "voice-mic", enabled = true });
        Assert.True(on.GetProperty("success").GetBoolean(), on.ToString());
        Assert.True((await StatusAsync()).GetProperty("routes")[0].GetProperty("attached").GetBoolean());
        using var unknownSource = await server.Http.PutAsJsonAsync("/api/v1/ai/voice/voice-desk/routes/no-such-source", new { enabled = false });
        // Setting a route for a source the endpoint does not list is a 404.
        Assert.Equal(HttpStatusCode.NotFound, unknownSource.StatusCode);
        Directory.Delete(dir, true);
    }
}
