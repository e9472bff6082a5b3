/*
 * Checks ScheduleCalculator: the list of occurrences for each rule kind, wall-clock times kept in
 * a named time zone across a daylight saving change, rule validation, and whether a missed run
 * still fires under each misfire mode.
 */
using TelreLia.Core.Scheduling;

namespace TelreLia.Tests.Core;

public class CoreScheduleTests
{
    private static readonly DateTimeOffset Jan1 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Uses the start time as the anchor as well, so interval rules count from it.
    /// </summary>
    private static List<DateTimeOffset> Next(ScheduleRule rule, string? tz, DateTimeOffset after, int count = 3) =>
        ScheduleCalculator.Occurrences(rule, tz, after, anchorUtc: after, count);

    [Fact]
    public void Recurrences_follow_their_calendar_rule()
    {
        var once = new ScheduleRule { Kind = "once", At = new DateTime(2026, 3, 1, 12, 0, 0) };
        Assert.Equal(new[] { new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero) }, Next(once, "UTC", Jan1));

        var interval = new ScheduleRule { Kind = "interval", Every = 90, EveryUnit = "seconds" };
        // The first run comes one interval after the anchor, not at the anchor itself.
        Assert.Equal(new[] { Jan1.AddSeconds(90), Jan1.AddSeconds(180), Jan1.AddSeconds(270) }, Next(interval, "UTC", Jan1));

        var weekly = new ScheduleRule { Kind = "weekly", Time = "09:30", Weekdays = new List<int> { 1, 5 } };
        // Weekday numbers follow DayOfWeek with Sunday as 0, so 1 and 5 pick Mondays and Fridays,
        // which fall on days 2, 5 and 9 of the anchor month.
        Assert.Equal(new[] { 2, 5, 9 }, Next(weekly, "UTC", Jan1).Select(d => d.Day));

        var lastDay = new ScheduleRule { Kind = "monthly", Time = "18:00", DaysOfMonth = new List<int> { -1 } };
        // Day -1 means the last day of each month, so the runs land on days 31, 28 and 31.
        Assert.Equal(new[] { 31, 28, 31 }, Next(lastDay, "UTC", Jan1).Select(d => d.Day));

        var yearly = new ScheduleRule { Kind = "yearly", Time = "00:00", Month = 2, Day = 29 };
        // Years with no 29 February are skipped, so the two runs are four years apart.
        Assert.Equal(new[] { new DateTimeOffset(2028, 2, 29, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2032, 2, 29, 0, 0, 0, TimeSpan.Zero) },
            Next(yearly, "UTC", Jan1, 2));
        Assert.Null(ScheduleCalculator.Validate(weekly));
        // Validate returns null for a good rule and a message for a bad one, such as an interval
        // of zero.
        Assert.NotNull(ScheduleCalculator.Validate(new ScheduleRule { Kind = "interval", Every = 0 }));
    }

    [Fact]
    public void Daily_times_keep_local_wall_clock_across_daylight_saving()
    {
        var daily = new ScheduleRule { Kind = "daily", Time = "09:00" };
        var beforeSpringForward = new DateTimeOffset(2026, 3, 28, 0, 0, 0, TimeSpan.Zero);
        var runs = Next(daily, "Europe/Berlin", beforeSpringForward);
        // 09:00 in Berlin is 08:00 UTC before the change on 29 March and 07:00 UTC after it.
        Assert.Equal(new[] { 8, 7, 7 }, runs.Select(d => d.UtcDateTime.Hour));

        // A time inside the skipped hour still fires once that day.
        var gap = new ScheduleRule { Kind = "daily", Time = "02:30" };
        var gapDay = Next(gap, "Europe/Berlin", beforeSpringForward).Select(d => d.UtcDateTime.Date.Day);
        // Runs on three successive UTC days show that the day of the change is not skipped.
        Assert.Equal(new[] { 28, 29, 30 }, gapDay);
    }

    [Fact]
    public void Missed_runs_fire_by_misfire_mode()
    {
        var missed = Jan1;
        // Skip never fires a missed run, even one only a second late.
        Assert.False(ScheduleCalculator.ShouldFireMissed(new ScheduleMisfire { Mode = "skip" }, missed, missed.AddSeconds(1)));
        // The grace bound is inclusive: 60 seconds late still fires, 61 seconds late does not.
        Assert.True(ScheduleCalculator.ShouldFireMissed(new ScheduleMisfire { Mode = "fireWithinGrace", GraceSeconds = 60 }, missed, missed.AddSeconds(60)));
        Assert.False(ScheduleCalculator.ShouldFireMissed(new ScheduleMisfire { Mode = "fireWithinGrace", GraceSeconds = 60 }, missed, missed.AddSeconds(61)));
        Assert.True(ScheduleCalculator.ShouldFireMissed(new ScheduleMisfire { Mode = "fireAlways" }, missed, missed.AddDays(9)));
    }
}
