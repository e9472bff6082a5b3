// Stands in for the ElevenLabs API (sound generation, text to speech, voices, subscription) on
// 127.0.0.1 and a free port. It checks the xi-api-key header, "renders" audio as a body built from
// the request it got, and counts the characters it rendered into the subscription usage.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TelreLia.Tests.Ai;

internal sealed class ElevenLabsStandIn : IAsyncDisposable
{
    public const long CharacterLimit = 10_000;

    private readonly WebApplication _app;
    private readonly string _apiKey;
    private readonly List<(string Id, string Name)> _voices = new();
    private long _characters;
    private int _requests;

    /// <summary>Gets the base URL ElevenLabsEndpoint takes.</summary>
    public string BaseUrl { get; }

    /// <summary>Gets how many requests reached the stand-in.</summary>
    public int RequestCount => Volatile.Read(ref _requests);

    /// <summary>Gets or sets whether the voices list is refused (a key without the voices permission).</summary>
    public bool RefuseVoices { get; set; }

    /// <summary>Gets or sets real audio that every render returns instead of the description of the request.</summary>
    public byte[]? Audio { get; set; }

    private ElevenLabsStandIn(WebApplication app, string baseUrl, string apiKey)
    {
        _app = app;
        BaseUrl = baseUrl;
        _apiKey = apiKey;
    }

    public static async Task<ElevenLabsStandIn> StartAsync(string apiKey)
    {
        ElevenLabsStandIn? s = null;
        var (app, address) = await LoopbackHost.StartAsync(a =>
        {
            a.Use(async (ctx, next) =>
            {
                Interlocked.Increment(ref s!._requests);
                if (ctx.Request.Headers["xi-api-key"] != s._apiKey)
                {
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsJsonAsync(new { detail = new { status = "invalid_api_key" } });
                    return;
                }
                await next(ctx);
            });
            a.MapGet("/v1/user/subscription", () => Results.Json(new
            {
                tier = "creator",
                character_count = Interlocked.Read(ref s!._characters),
                character_limit = CharacterLimit,
                next_character_count_reset_unix = 1_800_000_000L,
            }));
            a.MapGet("/v1/voices", (HttpContext ctx) => s!.RefuseVoices
                ? Results.Json(new { detail = "missing_permissions" }, statusCode: 403)
                : Results.Json(new
                {
                    voices = s._voices.Select(v => new { voice_id = v.Id, name = v.Name, category = "cloned", labels = new { legacy = ctx.Request.Query["show_legacy"].ToString() } }),
                }));
            a.MapPost("/v1/sound-generation", async (HttpContext ctx) =>
            {
                var body = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
                var text = body["text"]!.GetValue<string>();
                if (body["duration_seconds"]?.GetValue<double>() is > 30)
                    return Results.Json(new { detail = "duration_seconds too long" }, statusCode: 422);
                return s!.Render($"sfx|{text}|{body["duration_seconds"]}|{body["loop"]}|{body["prompt_influence"]}", text);
            });
            a.MapPost("/v1/text-to-speech/{voiceId}", async (string voiceId, HttpContext ctx) =>
            {
                var body = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject();
                if (s!._voices.All(v => v.Id != voiceId))
                    return Results.Json(new { detail = new { status = "voice_not_found" } }, statusCode: 404);
                var text = body["text"]!.GetValue<string>();
                return s.Render($"tts|{voiceId}|{body["model_id"]}|{text}|{body["voice_settings"]?.ToJsonString()}", text);
            });
        });
        s = new ElevenLabsStandIn(app, address, apiKey);
        return s;
    }

    public void AddVoice(string id, string name) => _voices.Add((id, name));

    private IResult Render(string description, string text)
    {
        Interlocked.Add(ref _characters, text.Length);
        return Results.Bytes(Audio ?? Encoding.UTF8.GetBytes(description), "audio/mpeg");
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
