/*
 * These tests drive the started program end to end. Scripts, folders, versions, script data,
 * completions and schedules are reached over its HTTP API, and OSC messages go to its UDP port.
 * One ShowServerFixture is shared across the whole class, so what one test creates stays for the
 * others. Names are therefore distinct per test, and the schedule test uses a Guid marker. Work
 * that finishes in the background, such as OSC-triggered runs and scheduled firings, is polled
 * with TestServer.WaitUntilAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using TelreLia.Io.Network;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Scripting;

/// <summary>Lua scripts and schedules, driven over the started program's HTTP routes and OSC port.</summary>
public sealed class ScriptingProgramTests(ShowServerFixture fixture) : IClassFixture<ShowServerFixture>
{
    private TestServer Server => fixture.Server;

    /// <summary>
    /// The helper requires 201 Created and returns the new script as JSON, including its id and
    /// slug.
    /// </summary>
    private async Task<JsonElement> CreateScriptAsync(string name, string code)
    {
        using var response = await Server.Http.PostAsJsonAsync("/api/v1/scripts", new { name, code });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The helper sends an empty JSON object when no body is given, requires 200 OK and returns the
    /// parsed response.
    /// </summary>
    private async Task<JsonElement> PostAsync(string path, object? body = null)
    {
        using var response = await Server.Http.PostAsJsonAsync(path, body ?? new { });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task A_script_runs_by_id_and_by_slug_with_the_json_body_as_args_and_its_run_is_recorded()
    {
        // The run's JSON body becomes the args table. The first run gives 10 + #{1,2,3} = 13, and
        // the slug run gives 1 + 0 = 1.
        var script = await CreateScriptAsync("Cue Counter", "return args.base + #args.cues");
        var id = script.GetProperty("id").GetString();

        // The @ prefix only lets the C# keyword base be used as a name; the JSON property is still
        // "base".
        var byId = await PostAsync($"/api/v1/scripts/{id}/run", new { @base = 10, cues = new[] { 1, 2, 3 } });
        Assert.True(byId.GetProperty("success").GetBoolean());
        Assert.Equal(13, byId.GetProperty("value").GetDouble());

        var bySlug = await PostAsync($"/api/v1/scripts/by-slug/{script.GetProperty("slug").GetString()}/run", new { @base = 1, cues = Array.Empty<int>() });
        Assert.Equal(1, bySlug.GetProperty("value").GetDouble());

        var lastRun = await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/scripts/{id}/last-run");
        Assert.True(lastRun.GetProperty("success").GetBoolean());
        // Runs started over HTTP are recorded with the source "api".
        Assert.Equal("api", lastRun.GetProperty("source").GetString());
    }

    [Fact]
    public async Task Runs_of_unknown_or_disabled_scripts_are_refused()
    {
        // An unknown slug gives 404 Not Found.
        using var unknown = await Server.Http.PostAsJsonAsync("/api/v1/scripts/by-slug/no-such-script/run", new { });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        var script = await CreateScriptAsync("Switched Off", "return 1");
        var id = script.GetProperty("id").GetString();
        // The update sends the full script with enabled false. Running it then gives 400 rather
        // than 404, which keeps "disabled" apart from "missing".
        using var disable = await Server.Http.PutAsJsonAsync($"/api/v1/scripts/{id}", new { name = "Switched Off", code = "return 1", enabled = false });
        using var disabled = await Server.Http.PostAsJsonAsync($"/api/v1/scripts/{id}/run", new { });
        Assert.Equal(HttpStatusCode.BadRequest, disabled.StatusCode);

        // Deleting returns 204, and a later GET of the same id returns 404.
        using var deleted = await Server.Http.DeleteAsync($"/api/v1/scripts/{id}");
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        using var gone = await Server.Http.GetAsync($"/api/v1/scripts/{id}");
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task A_script_is_filed_in_a_folder_and_an_earlier_version_is_restored()
    {
        var script = await CreateScriptAsync("Versioned", "return 'first'");
        var id = script.GetProperty("id").GetString();
        // The update creates a second version. The response is disposed straight away without
        // checking its status.
        using (await Server.Http.PutAsJsonAsync($"/api/v1/scripts/{id}", new { name = "Versioned", code = "return 'second'" })) { }

        var folder = await (await Server.Http.PostAsJsonAsync("/api/v1/script-folders", new { name = "Act 1" })).Content.ReadFromJsonAsync<JsonElement>();
        using (await Server.Http.PutAsJsonAsync($"/api/v1/scripts/{id}/folder", new { folderId = folder.GetProperty("id").GetString() })) { }

        var versions = await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/scripts/{id}/versions");
        Assert.Equal(2, versions.GetArrayLength());
        // Restoring version 1 brings back the first code but keeps the current folder, and running
        // it now returns "first".
        var restored = await PostAsync($"/api/v1/scripts/{id}/versions/1/restore");
        Assert.Equal("return 'first'", restored.GetProperty("code").GetString());
        Assert.Equal(folder.GetProperty("id").GetString(), restored.GetProperty("folderId").GetString());
        Assert.Equal("first", (await PostAsync($"/api/v1/scripts/{id}/run")).GetProperty("value").GetString());
    }

    [Fact]
    public async Task Script_data_records_refuse_stale_revisions_and_missing_fields_and_are_read_from_lua()
    {
        // The collection has one required text field, title; the test passes its type as 0.
        using var created = await Server.Http.PostAsJsonAsync("/api/v1/script-data/collections",
            new { name = "Cue Notes", slug = "cue_notes", fields = new[] { new { key = "title", label = "Title", type = 0, required = true } } });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);

        // The first PUT creates the record at revision 1.
        var record = await (await Server.Http.PutAsJsonAsync("/api/v1/script-data/collections/cue_notes/records/intro", new { title = "House lights" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, record.GetProperty("revision").GetInt64());
        // The update with expectedRevision=1 matches and is accepted, which moves the record past
        // revision 1.
        using (var updated = await Server.Http.PutAsJsonAsync("/api/v1/script-data/collections/cue_notes/records/intro?expectedRevision=1", new { title = "Walk-in" }))
            Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        // Repeating expectedRevision=1 is now stale, so it gets 409 Conflict and "Late" is never
        // stored.
        using (var stale = await Server.Http.PutAsJsonAsync("/api/v1/script-data/collections/cue_notes/records/intro?expectedRevision=1", new { title = "Late" }))
            Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        // A record without the required title is refused with 400.
        using (var missing = await Server.Http.PutAsJsonAsync("/api/v1/script-data/collections/cue_notes/records/outro", new { other = 1 }))
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        // The script reads the record through show.scriptData; its fields sit under r.data.fields.
        // The expected "Walk-in" comes from the last accepted update.
        var script = await CreateScriptAsync("Read Note", "local r = show.scriptData.get('cue_notes').get('intro') return r.data.fields.title");
        var run = await PostAsync($"/api/v1/scripts/{script.GetProperty("id").GetString()}/run");
        Assert.Equal("Walk-in", run.GetProperty("value").GetString());
    }

    [Fact]
    public async Task Completions_list_the_registry_commands_and_the_scripts_own_functions()
    {
        // Completions list each script's functions as parsed from its saved source; nothing is
        // run.
        await CreateScriptAsync("Helpers", "function fadeHouse(level, seconds) return level end");

        var completions = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/scripting/completions");
        Assert.Contains(completions.GetProperty("commands").EnumerateArray(), c => c.GetProperty("id").GetString() == "system.log");
        var helpers = completions.GetProperty("scripts").EnumerateArray().Single(s => s.GetProperty("name").GetString() == "Helpers");
        Assert.Contains("fadeHouse", helpers.GetProperty("functions").GetRawText());
    }

    [Fact]
    public async Task An_osc_message_to_script_slug_runs_its_osc_trigger_with_the_arguments()
    {
        var script = await CreateScriptAsync("Osc Sum", "function onOscTrigger(a, b) return a + b end");
        var id = script.GetProperty("id").GetString();

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The OSC address is /script/<slug> with the arguments 2 and 3.5f. They reach
        // onOscTrigger(a, b), which returns 5.5.
        await udp.SendAsync(OscMessage.Create($"/script/{script.GetProperty("slug").GetString()}", 2, 3.5f).ToBytes(),
            new IPEndPoint(IPAddress.Loopback, Server.OscPort));

        // The run happens in the background, and last-run is not 200 until it has been recorded,
        // so the test polls.
        JsonElement lastRun = default;
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            using var response = await Server.Http.GetAsync($"/api/v1/scripts/{id}/last-run");
            if (response.StatusCode != HttpStatusCode.OK) return false;
            lastRun = await response.Content.ReadFromJsonAsync<JsonElement>();
            return true;
        }));
        Assert.Equal("osc", lastRun.GetProperty("source").GetString());
        Assert.Equal(5.5, lastRun.GetProperty("value").GetDouble());
    }

    [Fact]
    public async Task A_schedule_fires_its_command_on_time_and_runs_now_on_request_counting_its_runs()
    {
        // The Guid marker keeps the activity search from matching an entry left by an earlier test
        // on the shared server.
        var marker = "schedule-" + Guid.NewGuid().ToString("N");
        var schedule = await (await Server.Http.PostAsJsonAsync("/api/v1/schedules", new
        {
            name = "Every second",
            rule = new { kind = "interval", every = 1, everyUnit = "seconds" },
            actions = new[] { new { kind = "command", commandId = "system.log", args = new { message = marker } } },
        })).Content.ReadFromJsonAsync<JsonElement>();
        var id = schedule.GetProperty("id").GetString();

        // The test waits for the interval schedule's first automatic firing, which logs the marker
        // to the activity feed.
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Server.Http.GetStringAsync("/api/v1/activity?limit=500")).Contains(marker)));
        // The schedule is disabled so it cannot fire on its own between the before and after
        // reads. The PUT resends the whole definition with enabled false.
        using (await Server.Http.PutAsJsonAsync($"/api/v1/schedules/{id}", new
        {
            name = "Every second",
            enabled = false,
            rule = new { kind = "interval", every = 1, everyUnit = "seconds" },
            actions = new[] { new { kind = "command", commandId = "system.log", args = new { message = marker } } },
        })) { }
        var before = (await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/schedules/{id}")).GetProperty("runCount").GetInt64();

        // A manual run still works on a disabled schedule and raises runCount by exactly one.
        await PostAsync($"/api/v1/schedules/{id}/run");
        var after = await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/schedules/{id}");
        Assert.Equal(before + 1, after.GetProperty("runCount").GetInt64());
        Assert.Equal("success", after.GetProperty("lastRunStatus").GetString());

        // An unknown schedule id gives 404 Not Found.
        using var unknown = await Server.Http.PostAsJsonAsync("/api/v1/schedules/no-such-schedule/run", new { });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}
