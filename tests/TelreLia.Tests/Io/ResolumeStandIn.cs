// Stands in for Resolume Arena's REST API (/api/v1) on 127.0.0.1 and a free port: a composition of
// layers x columns of clips with connected state, transport position and play direction, the
// parameter-by-id writes and the connect/clear triggers. Every request is logged.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TelreLia.Tests.Io;

internal sealed class ResolumeStandIn : IAsyncDisposable
{
    /// <summary>
    /// Mutable state of one clip slot; PositionId and DirectionId are the parameter ids that the
    /// by-id PUT route matches against.
    /// </summary>
    public sealed class Clip
    {
        public required string Name { get; set; }
        public required long PositionId { get; init; }
        public required long DirectionId { get; init; }
        /// <summary>
        /// Holds "Connected", "Disconnected" or "Empty", the exact strings the trigger routes
        /// compare and write.
        /// </summary>
        public string Connected { get; set; } = "Disconnected";
        public double PositionMs { get; set; }
        /// <summary>
        /// Reported as the transport position's max, so every clip defaults to one minute long.
        /// </summary>
        public double DurationMs { get; set; } = 60_000;
        /// <summary>
        /// The by-id PUT replaces this with whatever string the request sends.
        /// </summary>
        public string Direction { get; set; } = "||";
    }

    private readonly WebApplication _app;
    /// <summary>
    /// Guards all clip state; every route that reads or writes clips, and Read and Change, take it,
    /// because Kestrel serves requests on several threads at once.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Clips by 1-based layer then 1-based column.</summary>
    public Clip[][] Layers { get; }

    /// <summary>
    /// Filled by the first middleware with the method and path of each request, in arrival order.
    /// </summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public int Port { get; private set; }

    private ResolumeStandIn(WebApplication app, int layers, int columns)
    {
        _app = app;
        // Ids are handed out in pairs in layer-then-column order, so with 3 columns clip (1,1)
        // gets 1000 and 1001, (1,2) gets 1002 and 1003, and (2,1) gets 1006 and 1007; no two
        // parameters share an id.
        long nextId = 1000;
        Layers = Enumerable.Range(1, layers).Select(l => Enumerable.Range(1, columns).Select(c => new Clip
        {
            Name = $"L{l}C{c}",
            PositionId = nextId++,
            DirectionId = nextId++,
        }).ToArray()).ToArray();
    }

    /// <summary>
    /// Takes a 1-based layer and column like the API paths; out-of-range values throw
    /// IndexOutOfRangeException from the array access.
    /// </summary>
    public Clip this[int layer, int column] => Layers[layer - 1][column - 1];

    /// <summary>Reads a clip's state under the stand-in's lock.</summary>
    public T Read<T>(Func<ResolumeStandIn, T> read)
    {
        lock (_lock) return read(this);
    }

    /// <summary>Changes clip state under the stand-in's lock, as an operator at the console would.</summary>
    public void Change(Action<ResolumeStandIn> change)
    {
        lock (_lock) change(this);
    }

    public static async Task<ResolumeStandIn> StartAsync(int layers = 2, int columns = 3)
    {
        ResolumeStandIn? standIn = null;
        // The instance is created inside the map callback because it needs the built
        // WebApplication, and its routes have to be mapped before LoopbackHost starts the server.
        var (_, baseAddress) = await LoopbackHost.StartAsync(app =>
        {
            standIn = new ResolumeStandIn(app, layers, columns);
            standIn.Map();
        });
        // The port is only known once the server is listening, so it is read back from the
        // returned base address.
        standIn!.Port = new Uri(baseAddress).Port;
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void Map()
    {
        // Registered before any route, so every request reaching the app is logged before its
        // handler runs, whatever status it ends with.
        _app.Use(async (context, next) =>
        {
            Requests.Enqueue($"{context.Request.Method} {context.Request.Path}");
            await next(context);
        });

        _app.MapGet("/api/v1/product", () => Results.Json(new { name = "Arena" }));

        _app.MapGet("/api/v1/composition", () =>
        {
            lock (_lock)
            {
                // The column count comes from the first layer; the constructor gives every layer
                // the same width.
                var columns = Layers[0].Length;
                return Results.Content(new JsonObject
                {
                    ["name"] = Param("Show"),
                    ["decks"] = new JsonArray(new JsonObject { ["name"] = Param("Main deck"), ["selected"] = Param(true) }),
                    ["layers"] = new JsonArray(Layers.Select((clips, i) => (JsonNode)new JsonObject
                    {
                        ["name"] = Param($"Layer {i + 1}"),
                        ["clips"] = new JsonArray(clips.Select(c => (JsonNode)ClipJson(c)).ToArray()),
                    }).ToArray()),
                    ["columns"] = new JsonArray(Enumerable.Range(1, columns).Select(c => (JsonNode)new JsonObject
                    {
                        ["name"] = Param($"Column {c}"),
                        ["connected"] = Param(Layers.Any(l => l[c - 1].Connected == "Connected") ? "Connected" : "Disconnected"),
                    }).ToArray()),
                }.ToJsonString(), "application/json");
            }
        });

        _app.MapGet("/api/v1/composition/layers/{layer:int}/clips/{column:int}", (int layer, int column) =>
        {
            lock (_lock)
            {
                return TryGet(layer, column, out var clip)
                    ? Results.Content(ClipJson(clip).ToJsonString(), "application/json")
                    : Results.NotFound();
            }
        });

        _app.MapPut("/api/v1/parameter/by-id/{id:long}", async (long id, HttpRequest request) =>
        {
            // The body is parsed before taking the lock, so reading the request never holds it.
            var body = await JsonNode.ParseAsync(request.Body);
            var value = body?["value"];
            lock (_lock)
            {
                // The id may match either parameter of any clip; an unknown id or a body without
                // "value" gives 400.
                var clip = Layers.SelectMany(l => l).FirstOrDefault(c => c.PositionId == id || c.DirectionId == id);
                if (clip is null || value is null)
                    return Results.BadRequest();
                // A position id sets the millisecond position as a number; any other match is a
                // direction id and the value is read as a string, so a value of the wrong JSON
                // type throws from GetValue.
                if (clip.PositionId == id)
                    clip.PositionMs = value.GetValue<double>();
                else
                    clip.Direction = value.GetValue<string>();
                return Results.NoContent();
            }
        });

        _app.MapPost("/api/v1/composition/layers/{layer:int}/clips/{column:int}/connect", (int layer, int column) =>
            Trigger(() =>
            {
                if (!TryGet(layer, column, out var clip))
                    return false;
                // Connecting a clip disconnects the others in its layer but leaves cleared ones
                // Empty; the chosen clip then becomes Connected even if it was Empty.
                foreach (var other in Layers[layer - 1])
                    other.Connected = other.Connected == "Empty" ? "Empty" : "Disconnected";
                clip.Connected = "Connected";
                return true;
            }));

        _app.MapPost("/api/v1/composition/layers/{layer:int}/clips/{column:int}/clear", (int layer, int column) =>
            Trigger(() =>
            {
                if (!TryGet(layer, column, out var clip))
                    return false;
                // Clearing empties the slot and its name; its parameter ids and transport values
                // stay as they were.
                clip.Connected = "Empty";
                clip.Name = "";
                return true;
            }));

        _app.MapPost("/api/v1/composition/layers/{layer:int}/clear", (int layer) =>
            Trigger(() =>
            {
                if (layer < 1 || layer > Layers.Length)
                    return false;
                // Clearing a layer only disconnects its connected clip; Empty clips and names are
                // left alone.
                foreach (var clip in Layers[layer - 1].Where(c => c.Connected == "Connected"))
                    clip.Connected = "Disconnected";
                return true;
            }));

        _app.MapPost("/api/v1/composition/columns/{column:int}/connect", (int column) =>
            Trigger(() =>
            {
                // The column is checked against the first layer's width.
                if (column < 1 || column > Layers[0].Length)
                    return false;
                // Column connect disconnects whatever is connected in each layer, then connects
                // that column's clip on every layer, Empty ones included.
                foreach (var layer in Layers)
                {
                    foreach (var clip in layer.Where(c => c.Connected == "Connected"))
                        clip.Connected = "Disconnected";
                    layer[column - 1].Connected = "Connected";
                }
                return true;
            }));

        _app.MapPost("/api/v1/composition/disconnect-all", () =>
            Trigger(() =>
            {
                foreach (var clip in Layers.SelectMany(l => l).Where(c => c.Connected == "Connected"))
                    clip.Connected = "Disconnected";
                return true;
            }));
    }

    /// <summary>
    /// Applies a trigger's change under the lock and maps its result: true gives 204, false gives
    /// 404 for an out-of-range layer or column.
    /// </summary>
    private IResult Trigger(Func<bool> apply)
    {
        lock (_lock)
            return apply() ? Results.NoContent() : Results.NotFound();
    }

    /// <summary>
    /// Checks a 1-based layer and column; on false the out value is left as null!, so callers use
    /// it only after a true result.
    /// </summary>
    private bool TryGet(int layer, int column, out Clip clip)
    {
        clip = null!;
        if (layer < 1 || layer > Layers.Length || column < 1 || column > Layers[layer - 1].Length)
            return false;
        clip = Layers[layer - 1][column - 1];
        return true;
    }

    /// <summary>
    /// Wraps a value as {"value": ...}, the shape the composition JSON uses for names and other
    /// plain parameters.
    /// </summary>
    private static JsonObject Param(JsonNode? value) => new() { ["value"] = value };

    /// <summary>
    /// Position and play direction carry their parameter ids as well, so a client reading a clip
    /// can address them through the by-id PUT route.
    /// </summary>
    private static JsonObject ClipJson(Clip clip) => new()
    {
        ["name"] = Param(clip.Name),
        ["connected"] = Param(clip.Connected),
        ["transport"] = new JsonObject
        {
            ["position"] = new JsonObject { ["id"] = clip.PositionId, ["value"] = clip.PositionMs, ["max"] = clip.DurationMs },
            ["controls"] = new JsonObject { ["playdirection"] = new JsonObject { ["id"] = clip.DirectionId, ["value"] = clip.Direction } },
        },
    };
}
