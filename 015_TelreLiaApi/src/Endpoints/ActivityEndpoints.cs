using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelreLia.Api.Endpoints;

/// <summary>The server's activity log.</summary>
public static class ActivityEndpoints
{
    public static void Map(WebApplication app)
    {
        // limit defaults to 100 when the query omits it. source is passed on as given, null
        // included.
        app.MapGet("/api/v1/activity", (ActivityLogService log, int? limit, string? source)
            => Results.Ok(log.GetRecent(limit ?? 100, source)));
    }
}
