// Stands in for a Philips Hue bridge: the pairing call (POST /api, answered only after the link
// button is pressed) and the CLIP v2 entertainment configurations (list, start, stop), over HTTPS
// with a self-signed certificate on 127.0.0.1 and a free port.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TelreLia.Tests.Dmx;

internal sealed class HueBridgeStandIn : IAsyncDisposable
{
    /// <summary>
    /// One entertainment configuration. Status starts at "inactive" and is switched by the PUT
    /// route.
    /// </summary>
    private sealed class Area
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required int[] ChannelIds { get; init; }
        public string Status { get; set; } = "inactive";
    }

    private readonly WebApplication _app;
    private readonly Dictionary<string, Area> _areas = new();
    /// <summary>
    /// Usernames handed out by pairing. Authorized checks the hue-application-key header against
    /// this set.
    /// </summary>
    private readonly HashSet<string> _appKeys = new();
    /// <summary>
    /// Guards _areas and _appKeys, since request handlers run on server threads while the test
    /// calls AddArea.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Gets whether the link button counts as pressed; pairing succeeds only then.</summary>
    public bool LinkButtonPressed { get; set; }

    /// <summary>Gets "127.0.0.1:port", the address HueClient takes.</summary>
    public string HostAndPort { get; private set; } = "";

    /// <summary>
    /// Instances come only from StartAsync, which creates one inside the host callback.
    /// </summary>
    private HueBridgeStandIn(WebApplication app) => _app = app;

    public static async Task<HueBridgeStandIn> StartAsync()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from one day before to one day after now, so small clock differences don't reject
        // the certificate.
        using var ephemeral = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The exported PFX is re-imported as a separate certificate holding its private key. rsa
        // and ephemeral are disposed when StartAsync returns.
        var certificate = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx), null);

        HueBridgeStandIn? bridge = null;
        // The callback builds the bridge and maps its routes. HostAndPort stays empty until the
        // base address comes back.
        var (_, baseAddress) = await LoopbackHost.StartAsync(app =>
        {
            bridge = new HueBridgeStandIn(app);
            bridge.Map();
        }, certificate);
        bridge!.HostAndPort = new Uri(baseAddress).Authority;
        return bridge;
    }

    public void AddArea(string id, string name, params int[] channelIds)
    {
        // Adding an id that already exists replaces that area and resets its status.
        lock (_lock) _areas[id] = new Area { Id = id, Name = name, ChannelIds = channelIds };
    }

    private void Map()
    {
        _app.MapPost("/api", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonObject>(ctx.Request.Body);
            // Both errors come back with status 200 as a JSON array, the same way the Hue pairing
            // call reports them: type 5 when devicetype is missing, type 101 when the button isn't
            // pressed.
            if (body?["devicetype"] is null)
                return Results.Json(new[] { new { error = new { type = 5, address = "/", description = "invalid/missing parameters in body" } } });
            if (!LinkButtonPressed)
                return Results.Json(new[] { new { error = new { type = 101, address = "", description = "link button not pressed" } } });

            // 20 random bytes give a 40-character lowercase hex username.
            var username = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
            lock (_lock) _appKeys.Add(username);
            var success = new JsonObject { ["username"] = username };
            // A client key is added only when generateclientkey is true; 16 bytes give 32
            // uppercase hex characters.
            if (body["generateclientkey"]?.GetValue<bool>() == true)
                success["clientkey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // The array is serialized by hand so the body is exactly [{"success":{...}}].
            return Results.Text(new JsonArray(new JsonObject { ["success"] = success }).ToJsonString(), "application/json");
        });

        _app.MapGet("/clip/v2/resource/entertainment_configuration", (HttpContext ctx) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            lock (_lock)
            {
                // The list is built inside the lock so areas and their statuses are read together.
                var data = _areas.Values.Select(a => new
                {
                    id = a.Id,
                    type = "entertainment_configuration",
                    metadata = new { name = a.Name },
                    status = a.Status,
                    channels = a.ChannelIds.Select(c => new { channel_id = c }),
                }).ToArray();
                return Results.Json(new { errors = Array.Empty<object>(), data });
            }
        });

        _app.MapPut("/clip/v2/resource/entertainment_configuration/{id}", async (HttpContext ctx, string id) =>
        {
            if (!Authorized(ctx)) return Unauthorized();
            var body = await JsonSerializer.DeserializeAsync<JsonObject>(ctx.Request.Body);
            var action = body?["action"]?.GetValue<string>();
            lock (_lock)
            {
                // The id is checked before the action, so an unknown id with a bad action gets
                // 404, not 400.
                if (!_areas.TryGetValue(id, out var area))
                    return Results.Json(new { errors = new[] { new { description = "Not Found" } }, data = Array.Empty<object>() }, statusCode: 404);
                if (action is not ("start" or "stop"))
                    return Results.Json(new { errors = new[] { new { description = "invalid action" } }, data = Array.Empty<object>() }, statusCode: 400);
                // Only "start" and "stop" reach here. Repeating the same action just sets the same
                // status again.
                area.Status = action == "start" ? "active" : "inactive";
                return Results.Json(new { errors = Array.Empty<object>(), data = new[] { new { rid = id, rtype = "entertainment_configuration" } } });
            }
        });
    }

    private bool Authorized(HttpContext ctx)
    {
        // A missing header reads as an empty string, which is never among the issued 40-character
        // keys.
        var key = ctx.Request.Headers["hue-application-key"].ToString();
        lock (_lock) return _appKeys.Contains(key);
    }

    private static IResult Unauthorized()
        => Results.Json(new { errors = new[] { new { description = "unauthorized user" } }, data = Array.Empty<object>() }, statusCode: 403);

    public async ValueTask DisposeAsync()
    {
        // The host is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
