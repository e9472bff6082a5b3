// Stands in for the Freesound API (an outside web service): text search with a duration filter,
// paging and download-count order, a sound's details, and its MP3 preview, on 127.0.0.1 at a free port.
// Requests other than previews need the API key it was started with.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace TelreLia.Tests.AudioNetwork;

/// <summary>One sound of the stand-in's catalogue; a null preview means the sound has none.</summary>
internal sealed record AudioNetFreesoundSound(long Id, string Name, string[] Tags, double Duration, int Downloads, byte[]? Preview);

internal sealed class AudioNetFreesoundStandIn : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly string _key;
    private readonly IReadOnlyList<AudioNetFreesoundSound> _sounds;

    /// <summary>API root to hand the endpoint (the address of <c>apiv2</c>).</summary>
    public string ApiUrl { get; }

    public AudioNetFreesoundStandIn(string key, params AudioNetFreesoundSound[] sounds)
    {
        _key = key;
        _sounds = sounds;
        // HttpListener needs an explicit port, so one is taken from a TcpListener bound to port 0
        // and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        ApiUrl = $"http://127.0.0.1:{port}/apiv2";
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            // Throws once the listener is closed, which ends the loop.
            try { context = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            try { await HandleAsync(context); }
            catch (Exception) { context.Response.Abort(); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
        // Previews are matched before the token check, so they need no key.
        if (path.StartsWith("/previews/", StringComparison.Ordinal))
        {
            // A sound without a preview gets 404.
            var sound = _sounds.FirstOrDefault(s => path == $"/previews/{s.Id}-hq.mp3" && s.Preview is not null);
            await RespondAsync(context, sound is null ? 404 : 200, sound?.Preview ?? [], "audio/mpeg");
            return;
        }
        // A missing token is null and never equals the key, so it gets 401.
        if (query["token"] != _key)
        {
            await RespondJsonAsync(context, 401, new { detail = "Invalid token." });
            return;
        }
        if (path == "/apiv2/search/text/")
        {
            await RespondJsonAsync(context, 200, Search(query, context.Request.Url));
            return;
        }
        var match = _sounds.FirstOrDefault(s => path == $"/apiv2/sounds/{s.Id}/");
        if (match is null)
            await RespondJsonAsync(context, 404, new { detail = "Not found." });
        else
            await RespondJsonAsync(context, 200, Describe(match));
    }

    private object Search(System.Collections.Specialized.NameValueCollection query, Uri url)
    {
        // Every word must match, either within the name or as a whole tag. An empty query matches
        // every sound in the duration range.
        var words = (query["query"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var (min, max) = DurationRange(query["filter"]);
        var hits = _sounds
            .Where(s => words.All(w => s.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                                       || s.Tags.Contains(w, StringComparer.OrdinalIgnoreCase)))
            .Where(s => s.Duration >= min && s.Duration <= max)
            .OrderByDescending(s => s.Downloads)
            .ToList();
        // Pages are 1-based. With 20 hits and size 15, page 1 has a next link and page 2 holds 5
        // and has none.
        var page = int.Parse(query["page"] ?? "1", CultureInfo.InvariantCulture);
        var size = int.Parse(query["page_size"] ?? "15", CultureInfo.InvariantCulture);
        var next = page * size < hits.Count
            ? url.GetLeftPart(UriPartial.Path) + "?page=" + (page + 1)
            : null;
        return new
        {
            count = hits.Count,
            next,
            results = hits.Skip((page - 1) * size).Take(size).Select(Describe),
        };
    }

    private static (double Min, double Max) DurationRange(string? filter)
    {
        // duration:[<min> TO <max>], either bound "*" for open
        if (filter is null || !filter.StartsWith("duration:[", StringComparison.Ordinal)) return (0, double.MaxValue);
        // "duration:[1.5 TO *]" gives (1.5, MaxValue). Text without " TO " throws, and the request
        // is aborted.
        var bounds = filter["duration:[".Length..].TrimEnd(']').Split(" TO ");
        double Parse(string b, double open) => b == "*" ? open : double.Parse(b, CultureInfo.InvariantCulture);
        return (Parse(bounds[0], 0), Parse(bounds[1], double.MaxValue));
    }

    /// <summary>
    /// The preview URL sits at the server root, not under apiv2, so that segment is removed from
    /// ApiUrl.
    /// </summary>
    private Dictionary<string, object?> Describe(AudioNetFreesoundSound s) => new()
    {
        ["id"] = s.Id,
        ["name"] = s.Name,
        ["tags"] = s.Tags,
        ["duration"] = s.Duration,
        ["previews"] = s.Preview is null ? null : new Dictionary<string, string>
        {
            ["preview-hq-mp3"] = ApiUrl.Replace("/apiv2", "") + $"/previews/{s.Id}-hq.mp3",
        },
        ["username"] = "foley",
    };

    private static Task RespondJsonAsync(HttpListenerContext context, int status, object body)
        => RespondAsync(context, status, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)), "application/json");

    private static async Task RespondAsync(HttpListenerContext context, int status, byte[] body, string contentType)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        // The length is set before writing, so the body is sent with a fixed length rather than
        // chunked.
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    public void Dispose() => _http.Close();
}
