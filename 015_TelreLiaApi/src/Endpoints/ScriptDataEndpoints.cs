/*
 * Exposes Script Data collections and their records through IScriptDataStore, and the {c} segment
 * names the collection. Collection routes map the store's result objects to 201, 200 or 400. Most
 * record routes first check that the collection exists, so an unknown collection gives 404 rather
 * than a store error. Record field values arrive as JsonElement and are handed to the store boxed
 * as object, without further conversion.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.ScriptData;

namespace TelreLia.Api.Endpoints;

/// <summary><c>/api/v1/script-data/collections</c>: Script Data collections and their records.</summary>
public static class ScriptDataEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/script-data/collections");

        group.MapGet("", (IScriptDataStore store) => Results.Ok(store.ListCollections()));

        group.MapPost("", (CollectionRequest request, IScriptDataStore store) =>
        {
            // A missing name is sent as an empty string, while Fields and Slug are passed as
            // given, possibly null. The Location header uses the slug on the returned collection,
            // and the null-forgiving operator assumes that Ok implies Collection is set.
            var result = store.EnsureCollection(request.Name ?? "", request.Fields, request.Slug);
            return result.Ok
                ? Results.Created($"/api/v1/script-data/collections/{result.Collection!.Slug}", result.Collection)
                : Results.BadRequest(new { error = result.Error });
        });

        group.MapGet("/{c}", (string c, IScriptDataStore store) =>
            store.GetCollection(c) is { } collection ? Results.Ok(collection) : Results.NotFound());

        group.MapPut("/{c}", (string c, CollectionRequest request, IScriptDataStore store) =>
        {
            if (store.GetCollection(c) is null) return Results.NotFound();
            // Update sends an empty field list when none is given, whereas create passes a null
            // Fields through unchanged.
            return CollectionResult(store.UpdateCollection(c, request.Name ?? "", request.Fields ?? []));
        });

        group.MapDelete("/{c}", (string c, IScriptDataStore store) =>
            store.DeleteCollection(c) ? Results.NoContent() : Results.NotFound());

        group.MapPost("/{c}/rename", (string c, CollectionRequest request, IScriptDataStore store) =>
        {
            if (store.GetCollection(c) is null) return Results.NotFound();
            // Rename reuses CollectionRequest and reads only its Name and Slug; Fields is ignored
            // here.
            return CollectionResult(store.RenameCollection(c, request.Name ?? "", request.Slug));
        });

        group.MapGet("/{c}/records", (string c, HttpRequest http, IScriptDataStore store) =>
        {
            if (store.GetCollection(c) is null) return Results.NotFound();
            // Every query parameter becomes a filter entry holding its string value, and repeated
            // values are joined with commas by StringValues.ToString. Example: ?status=open gives
            // {status: "open"}, and no parameters at all sends a null filter instead of an empty
            // one.
            var filter = http.Query.ToDictionary(q => q.Key, q => (object?)q.Value.ToString());
            return Results.Ok(store.ListRecords(c, filter.Count == 0 ? null : filter));
        });

        group.MapGet("/{c}/records/{r}", (string c, string r, IScriptDataStore store) =>
            store.GetRecord(c, r) is { } record ? Results.Ok(record) : Results.NotFound());

        // expectedRevision binds from the query string, and the whole JSON object body becomes the
        // field map.
        group.MapPut("/{c}/records/{r}", (string c, string r, long? expectedRevision, Dictionary<string, JsonElement> fields, IScriptDataStore store) =>
        {
            if (store.GetCollection(c) is null) return Results.NotFound();
            var values = fields.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
            // With a revision the write goes through UpdateRecord, which can report a conflict;
            // without one, UpsertRecord is used.
            var result = expectedRevision is { } revision
                ? store.UpdateRecord(c, r, values, revision)
                : store.UpsertRecord(c, r, values);
            if (result.Ok) return Results.Ok(result.Record);
            if (result.Conflict) return Results.Conflict(new { error = result.Error });
            // When the result is neither ok nor a conflict, a versioned write to a record that
            // does not exist gives 404, and every other failure gives 400. Example:
            // expectedRevision=3 on a missing record gives 404, while the same request without a
            // revision gives 400.
            return store.GetRecord(c, r) is null && expectedRevision is not null
                ? Results.NotFound()
                : Results.BadRequest(new { error = result.Error });
        });

        group.MapDelete("/{c}/records/{r}", (string c, string r, IScriptDataStore store) =>
        {
            // The collection is not checked first here. Any failed result, whatever its cause,
            // gives 404, and a success returns the deleted record.
            var result = store.DeleteRecord(c, r);
            return result.Ok ? Results.Ok(result.Record) : Results.NotFound();
        });

        group.MapPost("/{c}/records/bulk", (string c, List<BulkRecord> records, IScriptDataStore store) =>
        {
            if (store.GetCollection(c) is null) return Results.NotFound();
            // A null id becomes an empty string and null fields become an empty map. The list is
            // built in full before BulkUpsert is called.
            var (count, error) = store.BulkUpsert(c, records
                .Select(r => (r.Id ?? "", (IReadOnlyDictionary<string, object?>)(r.Fields ?? new())
                    .ToDictionary(kv => kv.Key, kv => (object?)kv.Value)))
                .ToList());
            // Any non-empty error gives 400, and the count is only returned when there is no
            // error.
            return string.IsNullOrEmpty(error) ? Results.Ok(new { count }) : Results.BadRequest(new { error });
        });
    }

    /// <summary>
    /// Shared by update and rename, which both report a store failure as 400 with its error.
    /// </summary>
    private static IResult CollectionResult(ScriptDataCollectionResult result)
        => result.Ok ? Results.Ok(result.Collection) : Results.BadRequest(new { error = result.Error });

    private sealed record CollectionRequest(string? Name, string? Slug, List<ScriptDataFieldDef>? Fields);

    private sealed record BulkRecord(string? Id, Dictionary<string, JsonElement>? Fields);
}
