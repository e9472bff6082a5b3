using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Media;

public sealed class MediaProcessorProgramTests(ShowServerFixture fixture) : IClassFixture<ShowServerFixture>
{
    private TestServer Server => fixture.Server;

    private async Task<JsonElement> CreateAsync(object processor)
    {
        using var response = await Server.Http.PostAsJsonAsync("/api/v1/media-processors", processor);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task A_synthetic_people_processor_publishes_snapshots_read_over_http_and_from_lua()
    {
        var processor = await CreateAsync(new { name = "Crowd", processorType = "people", runMode = "synthetic", scriptSlug = "crowd" });
        var id = processor.GetProperty("id").GetString()!;

        JsonElement first = default;
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            using var response = await Server.Http.GetAsync($"/api/v1/media-processors/{id}/snapshot");
            if (response.StatusCode != HttpStatusCode.OK) return false;
            first = await response.Content.ReadFromJsonAsync<JsonElement>();
            return true;
        }));
        Assert.Equal("synthetic", first.GetProperty("source").GetString());
        Assert.Equal("people", first.GetProperty("processorType").GetString());
        var count = first.GetProperty("values").GetProperty("count").GetInt32();
        Assert.Equal(count, first.GetProperty("values").GetProperty("people").GetArrayLength());
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Server.Http.GetFromJsonAsync<JsonElement>($"/api/v1/media-processors/{id}/snapshot"))
                .GetProperty("sequence").GetInt64() > first.GetProperty("sequence").GetInt64()));

        using var created = await Server.Http.PostAsJsonAsync("/api/v1/scripts", new
        {
            name = "Crowd count",
            code = "local p = show.processors.get('crowd')\nreturn { name = p.name, count = p.values().count, viaSlug = show.crowd.id }",
        });
        var scriptId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        using var run = await Server.Http.PostAsync($"/api/v1/scripts/{scriptId}/run", null);
        var result = await run.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Equal("Crowd", result.GetProperty("value").GetProperty("name").GetString());
        Assert.InRange(result.GetProperty("value").GetProperty("count").GetInt32(), 1, 5);
        Assert.Equal(id, result.GetProperty("value").GetProperty("viaSlug").GetString());
    }

    [Fact]
    public async Task Live_and_disabled_processors_publish_nothing_and_unknown_ids_answer_404()
    {
        var live = (await CreateAsync(new { name = "Cam", processorType = "pose", runMode = "live" })).GetProperty("id").GetString();
        var off = (await CreateAsync(new { name = "Off", processorType = "people", runMode = "synthetic", enabled = false }))
            .GetProperty("id").GetString();
        await Task.Delay(300);
        foreach (var id in new[] { live, off })
        {
            using var snapshot = await Server.Http.GetAsync($"/api/v1/media-processors/{id}/snapshot");
            Assert.Equal(HttpStatusCode.NotFound, snapshot.StatusCode);
            Assert.Contains("no snapshot", await snapshot.Content.ReadAsStringAsync());
        }

        using (var update = await Server.Http.PutAsJsonAsync($"/api/v1/media-processors/{off}",
                   new { name = "On", processorType = "people", runMode = "synthetic" }))
            Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.True(await TestServer.WaitUntilAsync(async () =>
            (await Server.Http.GetAsync($"/api/v1/media-processors/{off}/snapshot")).StatusCode == HttpStatusCode.OK));

        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.GetAsync("/api/v1/media-processors/nope/snapshot")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.PutAsJsonAsync("/api/v1/media-processors/nope", new { name = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Server.Http.DeleteAsync($"/api/v1/media-processors/{live}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Server.Http.DeleteAsync($"/api/v1/media-processors/{live}")).StatusCode);
    }
}
