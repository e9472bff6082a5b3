using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.Program;

public sealed class StartTests(ShowServerFixture fixture) : IClassFixture<ShowServerFixture>
{
    private TestServer Server => fixture.Server;

    [Fact]
    public async Task The_started_program_answers_health_and_names_the_missing_web_console()
    {
        var health = await Server.Http.GetFromJsonAsync<JsonElement>("/api/v1/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());

        using var page = await Server.Http.GetAsync("/any/page");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, page.StatusCode);
        Assert.Contains("./build.sh", await page.Content.ReadAsStringAsync());
    }
}
