/*
 * Maps schedule CRUD, run-now and an occurrence preview onto ScheduleStore and ScheduleEngine.
 * Create and update first validate the rule with ScheduleCalculator. They then go through
 * SaveAsync, which normalizes action arguments and has the engine plan the schedule against the
 * current time before the store writes it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Core.Scheduling;

namespace TelreLia.Api.Endpoints;

/// <summary><c>/api/v1/schedules</c>: server-side schedules, run-now and upcoming occurrences.</summary>
public static class SchedulingEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/v1/schedules");

        group.MapGet("", async (ScheduleStore store) => Results.Ok(await store.GetAllAsync()));

        group.MapGet("/{id}", async (string id, ScheduleStore store) =>
            await store.GetAsync(id) is { } schedule ? Results.Ok(schedule) : Results.NotFound());

        group.MapPost("", async (Schedule schedule, ScheduleStore store, ScheduleEngine engine) =>
        {
            // Validate returns an error string or null. A non-null value is returned as 400, and
            // nothing is planned or saved.
            if (ScheduleCalculator.Validate(schedule.Rule) is { } error) return Results.BadRequest(new { error });
            var saved = await SaveAsync(schedule, store, engine);
            return Results.Created($"/api/v1/schedules/{saved.Id}", saved);
        });

        group.MapPut("/{id}", async (string id, Schedule schedule, ScheduleStore store, ScheduleEngine engine) =>
        {
            // Existence is checked before the rule, so an unknown id gives 404 even when the rule
            // is invalid; the route id then overrides the body's id.
            if (await store.GetAsync(id) is null) return Results.NotFound();
            if (ScheduleCalculator.Validate(schedule.Rule) is { } error) return Results.BadRequest(new { error });
            schedule.Id = id;
            return Results.Ok(await SaveAsync(schedule, store, engine));
        });

        group.MapDelete("/{id}", async (string id, ScheduleStore store) =>
            await store.DeleteAsync(id) ? Results.NoContent() : Results.NotFound());

        // The request's abort token is passed to the run, so it sees cancellation when the client
        // disconnects; a null result gives 404.
        group.MapPost("/{id}/run", async (string id, ScheduleEngine engine, HttpContext http) =>
            await engine.RunNowAsync(id, http.RequestAborted) is { } result ? Results.Ok(result) : Results.NotFound());

        group.MapGet("/{id}/occurrences", async (string id, int? count, ScheduleStore store) =>
        {
            var schedule = await store.GetAsync(id);
            return schedule is null
                ? Results.NotFound()
                : Results.Ok(ScheduleEngine.Occurrences(schedule, DateTimeOffset.UtcNow, Math.Max(1, count ?? 10)));
        });
    }

    private static Task<Schedule> SaveAsync(Schedule schedule, ScheduleStore store, ScheduleEngine engine)
    {
        foreach (var action in schedule.Actions)
        {
            // Each non-null Args is replaced by the result of PlainJson.Map before planning, and
            // null Args are left untouched.
            if (action.Args is not null) action.Args = PlainJson.Map(action.Args);
        }
        // Planning happens before the store write, so any state that Plan sets on the schedule is
        // part of what gets saved.
        engine.Plan(schedule, DateTimeOffset.UtcNow);
        return store.SaveAsync(schedule);
    }
}
