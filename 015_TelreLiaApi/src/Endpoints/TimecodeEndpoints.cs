/*
 * Maps timecode slots onto TimecodeSlotManager: list, read, create, update, delete, duplicate and
 * reorder, plus transport commands. Each transport route validates its body and then runs one
 * manager call through Act. Act answers 404 for an unknown slot, or else returns the slot as it
 * stands after the call. Create and update take the user-editable fields through CopySettings;
 * create also takes the slot number and current timecode from the body.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Modules;
using TelreLia.Core.Timecode;

namespace TelreLia.Api.Endpoints;

/// <summary>
/// Routes under <c>/api/v1/timecode/slots</c>: timecode slots (CRUD, duplicate, reorder) and
/// their transport: start, stop, pause, goto, nudge, snap, frame rate and preset recall.
/// </summary>
public static class TimecodeEndpoints
{
    /// <summary>A timecode to jump to, in any form <see cref="TimecodeModule.TryParseTimecode"/> reads.</summary>
    public sealed record GotoRequest(string? Tc);

    /// <summary>Seconds to move by; negative moves back.</summary>
    public sealed record NudgeRequest(double? Seconds);

    /// <summary>Snap to an interval boundary: direction -1 (back) or 1 (forward); tolerance in ms for snapping back.</summary>
    public sealed record SnapRequest(int? Interval, int? Direction, int? Tolerance);

    /// <summary>A frame rate label such as <c>25</c>, <c>29.97 DF</c> or <c>23.976</c>.</summary>
    public sealed record FrameRateRequest(string? Framerate);

    public static void Map(WebApplication app)
    {
        var slots = app.MapGroup("/api/v1/timecode/slots");

        slots.MapGet("", (TimecodeSlotManager manager) => Results.Ok(manager.Slots.ToList()));

        slots.MapGet("/{id}", (string id, TimecodeSlotManager manager) =>
            manager.GetSlot(id) is { } slot ? Results.Ok(slot) : Results.NotFound());

        slots.MapPost("", (TimecodeSlot body, TimecodeSlotManager manager) =>
        {
            // A fresh TimecodeSlot is built instead of storing the body. Beyond CopySettings, only
            // the number and current timecode come from the request.
            var slot = new TimecodeSlot { SlotNumber = body.SlotNumber, CurrentTimecode = body.CurrentTimecode };
            CopySettings(body, slot);
            manager.AddSlot(slot);
            return Results.Created($"/api/v1/timecode/slots/{slot.Id}", slot);
        });

        slots.MapPut("/{id}", (string id, TimecodeSlot body, TimecodeSlotManager manager) =>
        {
            if (manager.GetSlot(id) is not { } slot) return Results.NotFound();
            CopySettings(body, slot);
            // CopySettings leaves UpdatedAt alone, so the timestamp is set here before the manager
            // is told of the change.
            slot.UpdatedAt = DateTime.UtcNow;
            manager.UpdateSlot(slot);
            return Results.Ok(slot);
        });

        slots.MapDelete("/{id}", (string id, TimecodeSlotManager manager) =>
            manager.RemoveSlot(id) ? Results.NoContent() : Results.NotFound());

        slots.MapPost("/{id}/duplicate", (string id, TimecodeSlotManager manager) =>
            manager.DuplicateSlot(id) is { } copy
                ? Results.Created($"/api/v1/timecode/slots/{copy.Id}", copy)
                : Results.NotFound());

        slots.MapPost("/reorder", (List<string> ids, TimecodeSlotManager manager) =>
        {
            // The id list goes to ReorderSlots as sent. The loop then hands every slot, not just
            // the moved ones, to UpdateSlot.
            manager.ReorderSlots(ids);
            foreach (var slot in manager.Slots) manager.UpdateSlot(slot);
            return Results.Ok(manager.Slots.ToList());
        });

        slots.MapPost("/{id}/start", (string id, TimecodeSlotManager manager) =>
            Act(manager, id, () => manager.StartSlot(id)));

        // Without the reset query value the stop runs with reset false.
        slots.MapPost("/{id}/stop", (string id, bool? reset, TimecodeSlotManager manager) =>
            Act(manager, id, () => manager.StopSlot(id, reset ?? false)));

        slots.MapPost("/{id}/pause", (string id, TimecodeSlotManager manager) =>
            Act(manager, id, () => manager.PauseSlot(id)));

        slots.MapPost("/{id}/goto", (string id, GotoRequest body, TimecodeSlotManager manager) =>
        {
            // The slot is checked before the timecode is parsed, so an unknown slot answers 404
            // even when tc is malformed.
            if (manager.GetSlot(id) is null) return Results.NotFound();
            if (!TimecodeModule.TryParseTimecode(body.Tc, out var tc))
                return Results.BadRequest(new { error = "tc must be HH:MM:SS:FF or a duration such as 1h3m" });
            return Act(manager, id, () => manager.GotoTimecode(id, tc));
        });

        slots.MapPost("/{id}/nudge", (string id, NudgeRequest body, TimecodeSlotManager manager) =>
        {
            if (manager.GetSlot(id) is null) return Results.NotFound();
            if (body.Seconds is not { } seconds) return Results.BadRequest(new { error = "seconds is required" });
            return Act(manager, id, () => manager.NudgeSlotTimecode(id, seconds));
        });

        slots.MapPost("/{id}/snap", (string id, SnapRequest body, TimecodeSlotManager manager) =>
        {
            if (manager.GetSlot(id) is null) return Results.NotFound();
            // The pattern "is not > 0" rejects a missing, zero or negative interval in one test.
            if (body.Interval is not > 0) return Results.BadRequest(new { error = "interval must be a positive number of seconds" });
            // A missing direction means -1 (back). Zero is refused, and any other value is reduced
            // to its sign: 5 acts as 1 and -3 as -1. A missing tolerance becomes 500 ms.
            var direction = body.Direction ?? -1;
            if (direction == 0) return Results.BadRequest(new { error = "direction is -1 (back) or 1 (forward)" });
            return Act(manager, id, () => manager.SnapSlotTimecode(id, body.Interval.Value, Math.Sign(direction), body.Tolerance ?? 500));
        });

        slots.MapPost("/{id}/framerate", (string id, FrameRateRequest body, TimecodeSlotManager manager) =>
        {
            if (manager.GetSlot(id) is null) return Results.NotFound();
            if (!TimecodeModule.TryParseFrameRate(body.Framerate, out var rate))
                return Results.BadRequest(new { error = $"Unknown frame rate '{body.Framerate}'" });
            return Act(manager, id, () => manager.SetSlotFrameRate(id, rate));
        });

        // The route does not check the slot itself. Any false from JumpToPreset answers 404.
        slots.MapPost("/{id}/presets/{pid}", (string id, string pid, TimecodeSlotManager manager) =>
            manager.JumpToPreset(id, pid) ? Results.Ok(manager.GetSlot(id)) : Results.NotFound());
    }

    /// <summary>
    /// Runs the action only for a known slot and then fetches the slot again, so the reply shows
    /// the state after the action. Exceptions from the action are not caught here.
    /// </summary>
    private static IResult Act(TimecodeSlotManager manager, string id, Action action)
    {
        if (manager.GetSlot(id) is null) return Results.NotFound();
        action();
        return Results.Ok(manager.GetSlot(id));
    }

    /// <summary>Copies what a user edits on a slot; its id, number, state and position stay.</summary>
    private static void CopySettings(TimecodeSlot from, TimecodeSlot to)
    {
        // Only the properties listed here change. A property left out keeps its old value on
        // update and its default on create.
        to.Name = from.Name;
        to.FrameRate = from.FrameRate;
        to.PrimarySource = from.PrimarySource;
        to.FallbackSource = from.FallbackSource;
        to.FailoverEnabled = from.FailoverEnabled;
        to.JamSyncEnabled = from.JamSyncEnabled;
        to.Offset = from.Offset;
        to.OutputEndpointIds = from.OutputEndpointIds;
        to.OutputBindings = from.OutputBindings;
        to.EnabledOutputs = from.EnabledOutputs;
        to.InputEndpointId = from.InputEndpointId;
        to.ResolumeOutputConfig = from.ResolumeOutputConfig;
        to.Presets = from.Presets;
        to.AutoPoints = from.AutoPoints;
    }
}
