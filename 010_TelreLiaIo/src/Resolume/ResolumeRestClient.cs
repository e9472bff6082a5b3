/*
 * Wraps Resolume's REST API, building each request URL under /api/v1 from the host and port passed
 * to that call, so one instance can talk to any number of servers. Read methods log
 * non-cancellation exceptions at debug level and return null, or a result flagged as unreachable.
 * The parameter PUTs only log failures. The connect, column, disconnect and clear POSTs instead
 * throw on a non-success status and let exceptions propagate. Every catch excludes
 * OperationCanceledException, so cancellation always reaches the caller. Thumbnail fetching first
 * reads clip state to find the thumbnail path.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Resolume;

public class ResolumeRestClient : IResolumeRestClient
{
    /// <summary>
    /// Injected and never disposed here; its lifetime belongs to whoever supplied it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<ResolumeRestClient> _logger;

    public ResolumeRestClient(HttpClient httpClient, ILogger<ResolumeRestClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// The scheme is fixed to plain http, and the host is inserted exactly as given, with no
    /// escaping.
    /// </summary>
    private static string BaseUrl(string host, int restPort) => $"http://{host}:{restPort}/api/v1";

    /// <summary>
    /// Keeps only State, so null here can mean a non-success status, an unreachable server or a
    /// null parse result.
    /// </summary>
    public async Task<ResolumeClipState?> GetClipStateAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default) =>
        (await GetClipStateWithStatusAsync(host, restPort, layer, clip, ct)).State;

    /// <summary>
    /// Distinguishes "server answered" (first argument true) from "server unreachable" (false), and
    /// also reports the elapsed request time in milliseconds.
    /// </summary>
    public async Task<ResolumeClipReadResult> GetClipStateWithStatusAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default)
    {
        var url = $"{BaseUrl(host, restPort)}/composition/layers/{layer}/clips/{clip}";
        var sw = Stopwatch.StartNew();
        try
        {
            using var response = await _httpClient.GetAsync(url, ct);
            // The server was reached, so the result is flagged reachable but has no state. The
            // stopwatch is still running here, and the elapsed time read now covers the request.
            if (!response.IsSuccessStatusCode)
                return new ResolumeClipReadResult(true, null, sw.Elapsed.TotalMilliseconds);

            var json = await response.Content.ReadAsStringAsync(ct);
            // Stopped after the body is read, so the timing includes the download but not
            // ResolumeClipParser.Parse.
            sw.Stop();
            return new ResolumeClipReadResult(true, ResolumeClipParser.Parse(json), sw.Elapsed.TotalMilliseconds);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Because HttpClient timeouts surface as TaskCanceledException, a subclass of
            // OperationCanceledException, they bypass this catch and propagate, just as explicit
            // cancellation does. DNS errors, refused connections and parse exceptions land here.
            _logger.LogDebug(ex, "Resolume unreachable reading clip {Layer}/{Clip} at {Host}:{Port}", layer, clip, host, restPort);
            return new ResolumeClipReadResult(false, null, 0); // unreachable, not merely absent
        }
    }

    public async Task SetPositionAsync(string host, int restPort, long positionParameterId, double positionMs, CancellationToken ct = default)
    {
        // The parameter is addressed by its numeric id alone, independent of any layer or clip.
        var url = $"{BaseUrl(host, restPort)}/parameter/by-id/{positionParameterId}";
        // The body is built outside the try, so a serialization exception would propagate rather
        // than be logged.
        var payload = JsonSerializer.Serialize(new ValueBody<double>(positionMs));
        using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
        try
        {
            using var response = await _httpClient.PutAsync(url, content, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status is only logged, so the caller gets no signal that the write
                // failed.
                _logger.LogDebug("Resolume position set returned {Status} for param {ParamId}", response.StatusCode, positionParameterId);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Failed to set Resolume position for param {ParamId}", positionParameterId);
        }
    }

    public async Task SetPlayDirectionAsync(string host, int restPort, long playDirectionParameterId, ClipPlayDirection direction, CancellationToken ct = default)
    {
        var url = $"{BaseUrl(host, restPort)}/parameter/by-id/{playDirectionParameterId}";
        // Play direction is sent as the string glyph that ClipPlayDirectionParser.ToGlyph produces
        // for the enum value.
        var payload = JsonSerializer.Serialize(new ValueBody<string>(ClipPlayDirectionParser.ToGlyph(direction)));
        using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
        try
        {
            using var response = await _httpClient.PutAsync(url, content, ct);
            if (!response.IsSuccessStatusCode)
                _logger.LogDebug("Resolume play direction set returned {Status} for param {ParamId}", response.StatusCode, playDirectionParameterId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Failed to set Resolume play direction for param {ParamId}", playDirectionParameterId);
        }
    }

    /// <summary>
    /// Returns the product name on success, and null on a non-success status, an unreachable server
    /// or malformed JSON, since a JsonException is also caught.
    /// </summary>
    public async Task<string?> TestConnectionAsync(string host, int restPort, CancellationToken ct = default)
    {
        var url = $"{BaseUrl(host, restPort)}/product";
        try
        {
            using var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // If "name" is missing or not a string, for example {"name": 5}, the fixed fallback
            // below is returned, so any successful response yields a non-null value.
            if (doc.RootElement.TryGetProperty("name", out var nameProp) && nameProp.ValueKind == JsonValueKind.String)
                return nameProp.GetString();
            return "Resolume";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Resolume connection test failed for {Host}:{Port}", host, restPort);
            return null;
        }
    }

    public async Task<ResolumeComposition?> GetCompositionAsync(string host, int restPort, CancellationToken ct = default)
    {
        var url = $"{BaseUrl(host, restPort)}/composition";
        try
        {
            using var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(ct);
            return ResolumeCompositionParser.Parse(json);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Failed to read Resolume composition at {Host}:{Port}", host, restPort);
            return null;
        }
    }

    public async Task<ResolumeThumbnail?> GetClipThumbnailAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default)
    {
        // Costs an extra request. If the state read fails or lacks a thumbnail path, the
        // layer/clip thumbnail endpoint below is used instead.
        var state = await GetClipStateAsync(host, restPort, layer, clip, ct);
        var thumbPath = state?.ThumbnailPath;
        // The thumbnail path is appended directly after the port, so it is resolved from the
        // server root rather than under /api/v1.
        var url = !string.IsNullOrEmpty(thumbPath)
            ? $"http://{host}:{restPort}{thumbPath}"
            : $"{BaseUrl(host, restPort)}/composition/layers/{layer}/clips/{clip}/thumbnail";
        try
        {
            using var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return null;
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // Falls back to image/png when the response carries no Content-Type header.
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "image/png";
            return new ResolumeThumbnail(bytes, mediaType);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Failed to fetch Resolume thumbnail {Layer}/{Clip}", layer, clip);
            return null;
        }
    }

    public async Task ConnectClipAsync(string host, int restPort, int layer, int clip, bool connect, CancellationToken ct = default)
    {
        // connect=false is routed to DisconnectClipAsync, whose request targets the layer-level
        // clear endpoint.
        if (!connect)
        {
            await DisconnectClipAsync(host, restPort, layer, clip, ct);
            return;
        }

        var url = $"{BaseUrl(host, restPort)}/composition/layers/{layer}/clips/{clip}/connect";
        // These endpoints take no payload; an empty body with a JSON content type is sent.
        using var content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(url, content, ct);
        // Throws HttpRequestException on a non-success status. There is no catch here, so network
        // errors also reach the caller.
        response.EnsureSuccessStatusCode();
    }

    public async Task ConnectColumnAsync(string host, int restPort, int column, CancellationToken ct = default)
    {
        // Column-level connect, addressed only by column index.
        var url = $"{BaseUrl(host, restPort)}/composition/columns/{column}/connect";
        using var content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(url, content, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task DisconnectAllAsync(string host, int restPort, CancellationToken ct = default)
    {
        // A composition-wide disconnect with no layer or clip in the URL.
        var url = $"{BaseUrl(host, restPort)}/composition/disconnect-all";
        using var content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(url, content, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task DisconnectClipAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default)
    {
        // Only the layer appears in this URL, so the request is addressed to the whole layer.
        var url = $"{BaseUrl(host, restPort)}/composition/layers/{layer}/clear";
        using var content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(url, content, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task ClearClipAsync(string host, int restPort, int layer, int clip, CancellationToken ct = default)
    {
        // Unlike DisconnectClipAsync, this request targets the clip-level clear endpoint for the
        // given layer and clip.
        var url = $"{BaseUrl(host, restPort)}/composition/layers/{layer}/clips/{clip}/clear";
        using var content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(url, content, ct);
        response.EnsureSuccessStatusCode();
    }
}
