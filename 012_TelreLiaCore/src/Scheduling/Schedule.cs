using System;
using System.Collections.Generic;
using TelreLia.Core.Decks;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Scheduling;

// A server-side schedule. Unlike localStorage-held client schedules, these live in
// the repository and are ticked by SchedulerService, so they fire on time even when
// no desktop is connected.
public class Schedule : IHasId
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// This is required, so every object initializer must set Name.
    /// </summary>
    public required string Name { get; set; }
    public string? Description { get; set; }

    // When false the scheduler never computes a NextDueAt and never runs it.
    public bool Enabled { get; set; } = true;

    // Authored construct (Once / Interval / DaysOfWeek / Monthly / DateRange...). Distinct
    // from the computed NextDueAt below: this describes how the schedule recurs.
    public ScheduleRule Rule { get; set; } = new();

    // IANA id, or null to run in the server host's local zone. Stored as a plain string
    // so Core picks up no TimeZone dependency.
    public string? TimeZone { get; set; }

    /// <summary>
    /// Chooses what happens to runs missed while the schedule was due. See ScheduleMisfire.Mode.
    /// </summary>
    public ScheduleMisfire Misfire { get; set; } = new();

    // What to dispatch. Reuses the shared DeckAction surface.
    public List<TelreLia.Core.Decks.DeckAction> Actions { get; set; } = new();

    // Delete the row after its actions have been dispatched.
    public bool DeleteAfterRun { get; set; }

    /// <summary>
    /// This is a UTC DateTime, while the run-tracking fields below are DateTimeOffset.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Computed by SchedulerService; drives the UI and "is this due".
    public DateTimeOffset? NextDueAt { get; set; }
    /// <summary>
    /// Null until the first run.
    /// </summary>
    public DateTimeOffset? LastRunAt { get; set; }
    public string? LastRunStatus { get; set; }
    public string? LastRunError { get; set; }
    public DateTimeOffset? ExpiredAt { get; set; }
    /// <summary>How many times the schedule has run, on time or by run-now.</summary>
    public long RunCount { get; set; }
    /// <summary>Id of the item the last run picked from a pool; null when the run picked nothing.</summary>
    public string? LastPickedId { get; set; }
    /// <summary>Name of the item the last run picked from a pool; null when the run picked nothing.</summary>
    public string? LastPickedName { get; set; }
}

public class ScheduleMisfire
{
    // skip | runLate | runAll
    public string Mode { get; set; } = "skip";
    public int GraceSeconds { get; set; } = 300; // 5 min
}

// Cron-less recurrence model: a kind-discriminated rule evaluated directly, mirroring the
// client deck-scheduler. Lets the whole WHEN editor live server-side so scheduling survives
// no desktop being connected. All fields are flat (no Dictionary<string, JsonElement> bag,
// which would need a custom Postgres JSON converter); unused fields stay null per kind.
public class ScheduleRule
{
    // once | interval | daysOfWeek | monthly | dateRange
    public string Kind { get; set; } = "once";

    // — once —
    public DateTime? At { get; set; }                 // wall-clock in the schedule time zone
    /// <summary>
    /// Like At, these carry no zone of their own.
    /// </summary>
    public DateTime? StartAt { get; set; }            // range start
    public DateTime? EndAt { get; set; }              // range end (hard stop)

    // — interval —
    public int Every { get; set; } = 1;
    public string EveryUnit { get; set; } = "minutes"; // seconds | minutes | hours
    /// <summary>
    /// Stored as raw strings. This type does not check the HH:mm format.
    /// </summary>
    public string? ActiveFrom { get; set; }            // optional HH:mm daily window
    public string? ActiveUntil { get; set; }

    // — daysOfWeek / monthly —
    public string? Time { get; set; }                  // HH:mm wall-clock
    /// <summary>
    /// Values match System.DayOfWeek numbering, so Sunday is 0.
    /// </summary>
    public List<int>? Weekdays { get; set; }           // 0=Sun..6=Sat, daysOfWeek

    // — monthly —
    public string MonthlyMode { get; set; } = "dayOfMonth"; // dayOfMonth | nthWeek
    public List<int>? DaysOfMonth { get; set; }        // 1..31; -1 = last day
    public int NthWeek { get; set; } = 1;              // 1..5; 5 = last
    /// <summary>
    /// Uses the same 0=Sun..6=Sat numbering as Weekdays.
    /// </summary>
    public int NthWeekday { get; set; } = 1;           // 0..6

    // — dateRange (a recurring window that sits between start and end) —
    public int Month { get; set; } = 1;                // 1..12
    /// <summary>
    /// Paired with Month to mark a yearly date. This type does not reject impossible pairs such as
    /// February 31.
    /// </summary>
    public int Day { get; set; } = 1;                  // 1..31
}
