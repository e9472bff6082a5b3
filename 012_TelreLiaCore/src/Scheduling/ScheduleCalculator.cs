using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreLia.Core.Scheduling;

/// <summary>
/// Pure recurrence → UTC-instant computation for scheduled jobs.
///
/// A rule's clock times ("09:00", the active-from/until window, the HH:mm fields
/// of a one-time date) are WALL times in the job's IANA time zone; every return
/// value is a UTC instant. Keeping the wall↔UTC mapping here means the runner and
/// the dashboard can never disagree about when a job runs, and the math is
/// unit-testable without a device clock.
///
/// Calendar rules step to the next candidate wall date and recompute its UTC
/// instant, so a wall time keeps firing at the same hour across daylight-saving
/// changes. Interval rules are the exception — they count real time, so an hour
/// interval stays an exact hour apart across a clock change.
/// </summary>
public static class ScheduleCalculator
{
    /// <summary>Longest wall-clock scan for one occurrence. Leap years must be reachable.</summary>
    public const int MaxScanDays = 1462;

    /// <summary>
    /// Worst-case loop count for interval time-of-day windows, based on a tiny interval,
    /// an overnight window, and a queried point just after that window closes.
    /// </summary>
    private const int MaxIntervalWindowHops = 4000;

    /// <summary>
    /// Resolves a stored time-zone id. Falls back to the device time zone for an
    /// empty id or one this build doesn't know — mobile time-zone databases move,
    /// and a deleted zone name must not wedge the scheduler.
    /// </summary>
    public static TimeZoneInfo ResolveTimeZone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return TimeZoneInfo.Local;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Local; }
        catch (InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    /// <summary>
    /// Maps a wall time in <paramref name="tz"/> to its UTC instant. A spring-forward
    /// gap moves to the first valid minute after it; a fall-back overlap picks the
    /// larger offset (the first occurrence of that wall time).
    /// </summary>
    public static DateTimeOffset? MapLocalToUtc(DateTime local, TimeZoneInfo tz)
    {
        // IsInvalidTime and the DateTimeOffset constructor read a Local or Utc Kind as already
        // tied to a zone. Unspecified makes this a plain wall time in tz.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        if (tz.IsInvalidTime(local))
        {
            // Drop seconds and milliseconds first, so the gap search moves in whole minutes and
            // lands on the first valid minute.
            var shifted = local.AddSeconds(-local.Second).AddMilliseconds(-local.Millisecond);
            // 180 minutes is more than any usual daylight-saving gap. If the time is still invalid
            // after that, the result is null instead of an unbounded loop.
            for (int guard = 0; guard < 180 && tz.IsInvalidTime(shifted); guard++)
                shifted = shifted.AddMinutes(1);
            if (tz.IsInvalidTime(shifted)) return null;
            local = shifted;
        }
        if (tz.IsAmbiguousTime(local))
        {
            // During an overlap the larger offset is the earlier UTC instant, which is the first
            // time that wall clock reading happens.
            var offset = tz.GetAmbiguousTimeOffsets(local).Max();
            return new DateTimeOffset(local, offset);
        }
        return new DateTimeOffset(local, tz.GetUtcOffset(local));
    }

    /// <summary>
    /// The next occurrence strictly after <paramref name="afterUtc"/>, or null when
    /// the rule never fires again. <paramref name="anchorUtc"/> is the interval
    /// counting origin (a job's creation time); only interval rules read it —
    /// calendar rules are wall-clock anchored.
    /// </summary>
    public static DateTimeOffset? NextOccurrence(ScheduleRule rule, string? timeZone, DateTimeOffset afterUtc, DateTimeOffset anchorUtc)
    {
        var tz = ResolveTimeZone(timeZone);
        return rule.Kind switch
        {
            "once" => NextOnce(rule, tz, afterUtc),
            "interval" => NextInterval(rule, tz, afterUtc, anchorUtc),
            "daily" or "weekly" or "monthly" or "yearly" => NextCalendar(rule, tz, afterUtc),
            _ => null
        };
    }

    /// <summary>The next <paramref name="count"/> occurrences after <paramref name="afterUtc"/>, optionally capped by <paramref name="untilUtc"/>.</summary>
    public static List<DateTimeOffset> Occurrences(ScheduleRule rule, string? timeZone, DateTimeOffset afterUtc, DateTimeOffset anchorUtc, int count, DateTimeOffset? untilUtc = null)
    {
        var result = new List<DateTimeOffset>();
        var cursor = afterUtc;
        for (int i = 0; i < count; i++)
        {
            var next = NextOccurrence(rule, timeZone, cursor, anchorUtc);
            if (next == null) break;
            if (untilUtc != null && next > untilUtc) break;
            result.Add(next.Value);
            // Each search starts from the previous result, and NextOccurrence is strictly-after,
            // so the list has no duplicates and is strictly increasing.
            cursor = next.Value;
        }
        return result;
    }

    /// <summary>Whether an occurrence that elapsed while the device was off should still run once at the next opportunity.</summary>
    public static bool ShouldFireMissed(ScheduleMisfire misfire, DateTimeOffset missedOccurrence, DateTimeOffset nowUtc)
    {
        return misfire.Mode switch
        {
            "fireAlways" => true,
            "fireWithinGrace" => (nowUtc - missedOccurrence) <= TimeSpan.FromSeconds(Math.Max(0, misfire.GraceSeconds)),
            _ => false
        };
    }

    /// <summary>Validates a rule; null means valid, otherwise a user-facing message.</summary>
    public static string? Validate(ScheduleRule rule)
    {
        switch (rule.Kind)
        {
            case "once":
                return rule.At == null ? "A one-time schedule needs a date and time" : null;
            case "interval":
                if (rule.Every < 1) return "Interval must be at least 1";
                if (rule.EveryUnit is not ("seconds" or "minutes" or "hours")) return "Unknown interval unit '" + rule.EveryUnit + "'";
                if (rule.ActiveFrom != null && ParseTime(rule.ActiveFrom) == null) return "Active-from must be HH:mm";
                if (rule.ActiveUntil != null && ParseTime(rule.ActiveUntil) == null) return "Active-until must be HH:mm";
                if (rule.StartAt != null && rule.EndAt != null && rule.EndAt <= rule.StartAt) return "End must be after start";
                return null;
            case "daily":
                return TimeValid(rule);
            case "weekly":
                if (rule.Weekdays == null || rule.Weekdays.Count == 0) return "Pick at least one weekday";
                if (rule.Weekdays.Any(d => d < 0 || d > 6)) return "Weekdays must be 0 (Sunday) through 6 (Saturday)";
                return TimeValid(rule);
            case "monthly":
                if (rule.MonthlyMode == "dayOfMonth")
                {
                    if (rule.DaysOfMonth == null || rule.DaysOfMonth.Count == 0) return "Pick at least one day of the month";
                    if (rule.DaysOfMonth.Any(d => d != -1 && (d < 1 || d > 31))) return "Days must be 1–31, or -1 for the last day";
                }
                else if (rule.MonthlyMode == "nthWeekday")
                {
                    // Week 5 is not allowed. A month's fifth weekday is what -1 (last) is for.
                    if (rule.NthWeek is < 1 or > 4 && rule.NthWeek != -1) return "Week must be 1–4, or -1 for the last week";
                    if (rule.NthWeekday is < 0 or > 6) return "Weekday must be 0 (Sunday) through 6 (Saturday)";
                }
                else return "Unknown monthly mode '" + rule.MonthlyMode + "'";
                return TimeValid(rule);
            case "yearly":
                if (rule.Month is < 1 or > 12) return "Month must be 1–12";
                // Use a leap year so 29 February passes. It then fires only in leap years, which
                // the MaxScanDays span of four years can reach.
                if (rule.Day < 1 || rule.Day > DateTime.DaysInMonth(2024, rule.Month)) return "Day is not valid for that month";
                return TimeValid(rule);
            default:
                return "Unknown rule kind '" + rule.Kind + "'";
        }
    }

    private static DateTimeOffset? NextOnce(ScheduleRule rule, TimeZoneInfo tz, DateTimeOffset afterUtc)
    {
        if (rule.At == null) return null;
        var local = MapLocalToUtc(rule.At.Value, tz);
        // A one-time rule fires only while its mapped instant is still ahead, and a null mapping
        // is never greater than afterUtc. After it has fired the result is always null.
        return local > afterUtc ? local : null;
    }

    private static DateTimeOffset? NextInterval(ScheduleRule rule, TimeZoneInfo tz, DateTimeOffset afterUtc, DateTimeOffset anchorUtc)
    {
        if (rule.Every < 1) return null;

        var step = rule.EveryUnit switch
        {
            "seconds" => TimeSpan.FromSeconds(rule.Every),
            "minutes" => TimeSpan.FromMinutes(rule.Every),
            "hours" => TimeSpan.FromHours(rule.Every),
            _ => TimeSpan.Zero
        };
        // An unknown unit gives a zero step. Returning here prevents division by zero in the hop
        // math below.
        if (step <= TimeSpan.Zero) return null;

        // An explicit StartAt replaces the job's creation time as the grid origin. If StartAt
        // can't be mapped, the creation time is used instead.
        var anchor = rule.StartAt == null ? anchorUtc : MapLocalToUtc(rule.StartAt.Value, tz) ?? anchorUtc;
        var until = rule.EndAt == null ? (DateTimeOffset?)null : MapLocalToUtc(rule.EndAt.Value, tz);

        // First grid point strictly after afterUtc, without stepping one interval
        // at a time (a day-old task with a 1-minute interval is 1440 hops).
        var candidate = anchor;
        // When afterUtc is before the anchor, the anchor itself is the first occurrence and no
        // hops are needed.
        if (afterUtc >= anchor)
        {
            // Integer division then +1 gives the first grid point strictly after afterUtc, even
            // when afterUtc sits exactly on a grid point. Example: anchor 10:00, step 15 min,
            // after 10:30 gives 2 + 1 = 3 hops, so 10:45.
            var hops = (afterUtc - anchor).Ticks / step.Ticks + 1;
            candidate = anchor + TimeSpan.FromTicks(step.Ticks * hops);
        }

        var from = ParseTime(rule.ActiveFrom);
        var windowUntil = ParseTime(rule.ActiveUntil);
        // Fast path: no time-of-day window → every grid point fires.
        if (from == null && windowUntil == null)
            return until != null && candidate > until ? null : candidate;

        // A sparse interval may put the next grid point outside the window
        // (minute 12,27,42 inside a 09:00–17:00 window). Hop to each window
        // start without scanning every day between occurrences.
        for (int guard = 0; guard < MaxIntervalWindowHops; guard++)
        {
            if (until != null && candidate > until) return null;
            if (InActiveWindow(candidate, from, windowUntil, tz)) return candidate;

            var start = NextWindowStart(candidate, from ?? TimeSpan.Zero, tz);
            if (start == null) return null;
            // Round up to the first grid point at or after the window opening: (ticks + step - 1)
            // / step. Example: anchor 08:00, step 15 min, opening 09:05 gives 65 min, so 5 hops
            // and 09:15. A start before the anchor clamps to zero hops.
            var hops = Math.Max(0, (start.Value - anchor).Ticks + step.Ticks - 1) / step.Ticks;
            var aligned = anchor + TimeSpan.FromTicks(step.Ticks * hops);
            // If rounding up lands at or before the current candidate, step forward one interval
            // instead, so each pass moves later and the loop ends by the guard.
            candidate = aligned > candidate ? aligned : candidate + step;
        }
        return null;
    }

    private static bool InActiveWindow(DateTimeOffset utc, TimeSpan? from, TimeSpan? until, TimeZoneInfo tz)
    {
        var local = TimeZoneInfo.ConvertTime(utc, tz);
        var t = local.TimeOfDay;
        var f = from ?? TimeSpan.Zero;
        // With no until, the window runs to the last tick of the day, so a from-only window never
        // wraps.
        var u = until ?? (TimeSpan.FromDays(1) - TimeSpan.FromTicks(1)); // 23:59:59.9999999
        // When from is later than until, the window wraps past midnight (22:00–06:00), so a time
        // inside it is after from or before until. Both ends count as inside.
        return f <= u ? (t >= f && t <= u) : (t >= f || t <= u);
    }

    /// <summary>The first instant after `utc` when the time-of-day window opens (DST-safe).</summary>
    private static DateTimeOffset? NextWindowStart(DateTimeOffset utc, TimeSpan windowStart, TimeZoneInfo tz)
    {
        var local = TimeZoneInfo.ConvertTime(utc, tz);
        for (int day = 0; day < 3; day++)
        {
            var wall = local.Date.AddDays(day) + windowStart;
            // Skipping a wall time at or before the current local time keeps NextWindowStart
            // strictly in the future. Three days cover an overnight window plus a day lost to a
            // DST jump.
            if (wall <= local.DateTime) continue; // same-day open time already passed
            var mapped = MapLocalToUtc(wall, tz);
            if (mapped != null && mapped > utc) return mapped;
        }
        return null;
    }

    private static DateTimeOffset? NextCalendar(ScheduleRule rule, TimeZoneInfo tz, DateTimeOffset afterUtc)
    {
        var time = ParseTime(rule.Time);
        if (time == null) return null;
        if (rule.Kind == "weekly" && (rule.Weekdays == null || rule.Weekdays.Count == 0)) return null;

        var afterLocal = TimeZoneInfo.ConvertTime(afterUtc, tz);
        // Start one wall day back, because converting afterUtc can land on a wall date after the
        // date of the match, and the candidate check below drops anything not strictly after
        // afterUtc.
        var date = afterLocal.Date.AddDays(-1); // a wall date earlier today can still be ahead of `after`
        for (int i = 0; i <= MaxScanDays; i++)
        {
            if (DateMatches(rule, date))
            {
                var candidate = MapLocalToUtc(date + time.Value, tz);
                // A date that matches but maps to a time at or before afterUtc, or falls in an
                // unmappable gap, is skipped, and scanning continues to the next matching date.
                if (candidate != null && candidate > afterUtc) return candidate;
            }
            date = date.AddDays(1);
        }
        return null;
    }

    private static bool DateMatches(ScheduleRule rule, DateTime date) => rule.Kind switch
    {
        "daily" => true,
        "weekly" => rule.Weekdays!.Contains((int)date.DayOfWeek),
        "monthly" => rule.MonthlyMode == "nthWeekday"
            ? MatchesNthWeekday(date, rule.NthWeek, rule.NthWeekday)
            : rule.DaysOfMonth != null && (rule.DaysOfMonth.Contains(date.Day) ||
                                           (rule.DaysOfMonth.Contains(-1) && date.Day == DateTime.DaysInMonth(date.Year, date.Month))),
        "yearly" => date.Month == rule.Month && date.Day == rule.Day,
        _ => false
    };

    /// <summary>`nthWeek` 1–4 is the Nth occurrence of the weekday; -1 is the last one of the month.</summary>
    public static bool MatchesNthWeekday(DateTime date, int nthWeek, int weekday)
    {
        if ((int)date.DayOfWeek != weekday) return false;
        // The last weekday of the month is the one with fewer than seven days left after it.
        // Example: the 29th of a 31-day month, since 29 + 7 = 36 > 31.
        if (nthWeek == -1) return date.Day + 7 > DateTime.DaysInMonth(date.Year, date.Month);
        // Days 1–7 are week 1, 8–14 week 2, and so on. Example: day 15 gives (14 / 7) + 1 = 3.
        return (date.Day - 1) / 7 + 1 == nthWeek;
    }

    /// <summary>Parses a wall time of day, "HH:mm" or "HH:mm:ss".</summary>
    public static TimeSpan? ParseTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The hh format specifier accepts 00–23 and mm accepts 00–59, so "24:00" and "9:00" are
        // rejected. The range check keeps the result within a single day.
        if (TimeSpan.TryParseExact(text, ["hh\\:mm", "hh\\:mm\\:ss"], null, out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1))
            return t;
        return null;
    }

    internal static string? TimeValid(ScheduleRule r) => ParseTime(r.Time) != null ? null : "Time of day must be HH:mm or HH:mm:ss";
}
