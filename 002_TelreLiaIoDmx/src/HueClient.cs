/*
 * Talks to a Hue bridge over HTTPS with one shared HttpClient: it reads the bridge's config, pairs
 * with the bridge to get an application key and client key, lists entertainment configurations and
 * starts or stops streaming on one. PairAsync has to succeed first, because its AppKey is sent as
 * the hue-application-key header by the listing and start/stop calls. GetBridgeInfoAsync turns
 * every failure into null, while the other methods let HTTP, timeout and parse errors reach the
 * caller.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Minimal Hue Bridge v2 client.  Supports:
///   - Bridge info lookup
///   - Entertainment areas listing
///   - Application key (username/clientkey) exchange (pairing flow)
///   - Starting and stopping entertainment streaming
/// </summary>
public sealed class HueClient : IDisposable
{
    private readonly string _bridgeIp;
    private readonly ILogger? _logger;
    private readonly HttpClient _http;

    /// <summary>
    /// Case-insensitive matching lets JSON keys that differ from the HueBridgeInfo properties only
    /// by case, such as bridgeid, bind to BridgeId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public string BridgeIp => _bridgeIp;

    public HueClient(string bridgeIp, ILogger? logger = null)
    {
        // The address is put unchanged into every request URL, so blank or whitespace-only values
        // are rejected here.
        if (string.IsNullOrWhiteSpace(bridgeIp))
            throw new ArgumentException("Bridge IP cannot be null or empty", nameof(bridgeIp));
        _bridgeIp = bridgeIp;
        _logger = logger;

        // Hue bridge uses a self-signed cert; accept it so requests to the bridge
        // are not rejected.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        };
        // The 10-second timeout covers every request this instance makes. This client and its
        // handler live until Dispose.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Get basic bridge info (name, model, API version).</summary>
    public async Task<HueBridgeInfo?> GetBridgeInfoAsync(CancellationToken ct = default)
    {
        // Any exception, including a timeout, cancellation or malformed JSON, is logged and turned
        // into null, so callers cannot tell these cases apart.
        try
        {
            var resp = await _http.GetStringAsync($"https://{_bridgeIp}/api/0/config", ct);
            return JsonSerializer.Deserialize<HueBridgeInfo>(resp, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to get bridge info from {BridgeIp}", _bridgeIp);
            return null;
        }
    }

    /// <summary>
    /// Pair with the bridge (requires link button press).  Returns username + clientkey on success.
    /// </summary>
    public async Task<HuePairResult> PairAsync(string deviceType = "telrelia#server", CancellationToken ct = default)
    {
        var url = $"https://{_bridgeIp}/api";
        var body = JsonSerializer.Serialize(new { devicetype = deviceType, generateclientkey = true });
        var resp = await _http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"), ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // The HTTP status is not checked. The body must be a JSON array, and the first element
        // holding "success" or "error" decides the result. Elements with neither are skipped, and
        // an empty array falls through to the generic failure below.
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.TryGetProperty("success", out var success))
            {
                // GetProperty throws if a success entry has no username.
                var username = success.GetProperty("username").GetString();
                var clientKey = success.TryGetProperty("clientkey", out var key) ? key.GetString() : null;
                return new HuePairResult(true, AppKey: username, ClientKey: clientKey, Error: null, LinkButtonNotPressed: false);
            }
            else if (item.TryGetProperty("error", out var error))
            {
                // A missing type becomes 0. Only type 101 sets LinkButtonNotPressed, so the caller
                // can ask for the button press and call again.
                int type = error.TryGetProperty("type", out var t) ? t.GetInt32() : 0;
                string? desc = error.TryGetProperty("description", out var d) ? d.GetString() : "Unknown error";
                bool linkButtonNotPressed = type == 101;
                return new HuePairResult(false, AppKey: null, ClientKey: null, Error: desc,
                    LinkButtonNotPressed: linkButtonNotPressed);
            }
        }
        return new HuePairResult(false, AppKey: null, ClientKey: null, Error: "Unexpected response from bridge", LinkButtonNotPressed: false);
    }

    /// <summary>
    /// List Entertainment areas on the bridge.
    /// Requires a valid username (application key).
    /// </summary>
    public async Task<IReadOnlyList<HueEntertainmentArea>> GetEntertainmentAreasAsync(string appKey, CancellationToken ct = default)
    {
        // Uses the v2 resource API (CLIP)
        using var req = new HttpRequestMessage(HttpMethod.Get, $"https://{_bridgeIp}/clip/v2/resource/entertainment_configuration");
        req.Headers.Add("hue-application-key", appKey);
        var resp = await _http.SendAsync(req, ct);
        // Unlike GetBridgeInfoAsync, a non-success status throws here instead of returning an
        // empty result.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);

        var result = new List<HueEntertainmentArea>();
        using var doc = JsonDocument.Parse(json);
        // A response without a "data" property gives an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("data", out var data))
            return result;

        foreach (var item in data.EnumerateArray())
        {
            // Every entry must have an id; GetProperty throws if it is missing.
            var id = item.GetProperty("id").GetString() ?? "";
            // The name falls back to the id when metadata, its name or the name's value is
            // missing.
            var name = item.TryGetProperty("metadata", out var meta) && meta.TryGetProperty("name", out var n) ? n.GetString() ?? id : id;
            var status = item.TryGetProperty("status", out var s) ? s.GetString() ?? "unknown" : "unknown";

            // Collect channel IDs
            var channels = new List<byte>();
            if (item.TryGetProperty("channels", out var chArr))
            {
                foreach (var ch in chArr.EnumerateArray())
                {
                    // Channel entries without channel_id are left out.
                    if (ch.TryGetProperty("channel_id", out var cid))
                        channels.Add((byte)cid.GetInt32());
                }
            }
            // Sorting makes the order independent of the bridge's order. For example, ids 3, 0, 1
            // become 0, 1, 3.
            channels.Sort();

            result.Add(new HueEntertainmentArea(id, name, status, channels));
        }
        return result;
    }

    /// <summary>Activate or deactivate streaming on an entertainment configuration.</summary>
    public async Task SetEntertainmentActiveAsync(string appKey, string entertainmentConfigId, bool active, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put,
            $"https://{_bridgeIp}/clip/v2/resource/entertainment_configuration/{entertainmentConfigId}");
        req.Headers.Add("hue-application-key", appKey);
        // Sends {"action":"start"} when active is true, otherwise {"action":"stop"}.
        req.Content = new StringContent(JsonSerializer.Serialize(new { action = active ? "start" : "stop" }),
            Encoding.UTF8, "application/json");
        var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Disposing the HttpClient also disposes its handler, so no request can be made afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

// Response DTOs
public class HueBridgeInfo
{
    /// <summary>
    /// Each property stays null when its key is absent from the config response.
    /// </summary>
    public string? Name { get; set; }
    public string? BridgeId { get; set; }
    public string? ModelId { get; set; }
    public string? SwVersion { get; set; }
    public string? ApiVersion { get; set; }
}
