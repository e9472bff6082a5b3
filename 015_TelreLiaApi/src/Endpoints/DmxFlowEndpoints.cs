using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Dmx.Flow;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/dmx/flows</c>: DMX flow graphs (CRUD; an update of the active graph
/// that is not valid gets 400 with the validation), activating one graph (400 with the validation
/// when it is not valid) and deactivating it, and the running graph's port buffers and data-loss
/// failover states.
/// </summary>
public static class DmxFlowEndpoints
{
    public static void Map(WebApplication app)
    {
        var flows = app.MapGroup("/api/v1/dmx/flows");

        flows.MapGet("", (DmxFlowEngine engine) => Results.Ok(engine.GetGraphs().ToList()));

        flows.MapGet("/{id}", (string id, DmxFlowEngine engine) =>
            engine.GetGraph(id) is { } graph ? Results.Ok(graph) : Results.NotFound());

        flows.MapPost("", (DmxFlowGraph graph, DmxFlowEngine engine) =>
        {
            if (string.IsNullOrWhiteSpace(graph.Id)) graph.Id = Guid.NewGuid().ToString();
            graph.IsActive = false;
            var added = engine.AddGraph(Plain(graph));
            return Results.Created($"/api/v1/dmx/flows/{added.Id}", added);
        });

        flows.MapPut("/{id}", (string id, DmxFlowGraph graph, DmxFlowEngine engine) =>
        {
            var current = engine.GetGraph(id);
            if (current is null) return Results.NotFound();
            graph.IsActive = current.IsActive;
            return engine.UpdateGraph(id, Plain(graph)) is { } updated
                ? Results.Ok(updated)
                : Results.BadRequest(DmxFlowValidator.Validate(graph));
        });

        flows.MapDelete("/{id}", (string id, DmxFlowEngine engine) =>
            engine.RemoveGraph(id) ? Results.NoContent() : Results.NotFound());

        flows.MapPost("/{id}/activate", (string id, DmxFlowEngine engine) =>
        {
            if (engine.GetGraph(id) is not { } graph) return Results.NotFound();
            var validation = engine.ActivateGraph(graph);
            return validation.IsValid ? Results.Ok(validation) : Results.BadRequest(validation);
        });

        flows.MapPost("/deactivate", (DmxFlowEngine engine) =>
        {
            engine.DeactivateGraph();
            return Results.Ok();
        });

        flows.MapGet("/buffers", (DmxFlowEngine engine) => Results.Ok(
            engine.GetPortBufferSnapshot().ToDictionary(kv => kv.Key, kv => kv.Value.Select(b => (int)b).ToArray())));

        flows.MapGet("/failover", (DmxFlowEngine engine) => Results.Ok(engine.GetDataLossFallbackStatusSnapshot()));
    }

    /// <summary>
    /// Node settings arrive as JSON values; they are kept as plain values (text, numbers,
    /// booleans, lists, maps), which the engine reads and the show database stores.
    /// </summary>
    private static DmxFlowGraph Plain(DmxFlowGraph graph)
    {
        foreach (var node in graph.Nodes)
            node.Config = node.Config.ToDictionary(kv => kv.Key, kv => PlainJson.From(kv.Value) ?? string.Empty);
        return graph;
    }
}
