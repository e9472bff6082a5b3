/*
 * Timecode is a value holding hours, minutes, seconds and frames as separate labels. It parses
 * strict SMPTE strings and looser "h m s f" strings, and converts to and from an absolute frame
 * count for a given FrameRate. For drop-frame rates it subtracts or restores the skipped labels.
 * AddFrames, AddMilliseconds and SubtractFrames each turn the value into a frame count, shift that
 * count and rebuild a Timecode through FromFrameNumber, which wraps at 24 hours. Comparison works
 * on the four fields alone and ignores frame rate.
 */
using System.Text.RegularExpressions;

namespace TelreLia.Core.Timecode;

/// <summary>
/// Represents a timecode in SMPTE format (HH:MM:SS:FF).
/// </summary>
public readonly partial record struct Timecode(int Hours, int Minutes, int Seconds, int Frames) : IComparable<Timecode>
{
    /// <summary>
    /// Zero timecode (00:00:00:00).
    /// </summary>
    public static readonly Timecode Zero = new(0, 0, 0, 0);

    /// <summary>
    /// Format as string with separators.
    /// </summary>
    /// <param name="isDropFrame">True if using drop-frame separator (;)</param>
    public string ToString(bool isDropFrame)
    {
        // Only the separator before frames changes, so (1, 2, 3, 4) in drop-frame form gives
        // "01:02:03;04".
        var separator = isDropFrame ? ";" : ":";
        return $"{Hours:D2}:{Minutes:D2}:{Seconds:D2}{separator}{Frames:D2}";
    }

    /// <summary>
    /// The parameterless form always uses the non-drop ':' separator.
    /// </summary>
    public override string ToString() => ToString(false);

    /// <summary>
    /// Parse a timecode string.
    /// </summary>
    public static Timecode Parse(string value)
    {
        if (TryParse(value, out var result))
            return result;
        throw new FormatException($"Invalid timecode format: {value}");
    }

    /// <summary>
    /// Try to parse a timecode string.
    /// </summary>
    public static bool TryParse(string value, out Timecode result)
    {
        // result is Zero on every false return, so callers still get a defined value.
        result = Zero;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Standard SMPTE format: HH:MM:SS:FF or HH:MM:SS;FF
        var match = TimecodeRegex().Match(value.Trim());
        if (!match.Success)
            return false;

        // The regex limits each field to one or two digits, so int.Parse cannot overflow. Ranges
        // are not checked here: "00:75:00:00" parses, and IsValid is the range check.
        result = new Timecode(
            int.Parse(match.Groups[1].Value),
            int.Parse(match.Groups[2].Value),
            int.Parse(match.Groups[3].Value),
            int.Parse(match.Groups[4].Value)
        );
        return true;
    }

    [GeneratedRegex(@"^(\d{1,2}):(\d{2}):(\d{2})[:;.](\d{2})$")]
    private static partial Regex TimecodeRegex();

    /// <summary>
    /// Try to parse a timecode string, also accepting flexible formatting like "0h 30m 15s 12f".
    /// </summary>
    public static bool TryParseFlexible(string value, out Timecode result)
    {
        // Strict SMPTE parsing is tried first; the unit-suffixed form is only a fallback.
        if (TryParse(value, out result)) return true;
        
        result = Zero;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var normalized = value.Trim();
        var match = FlexibleDurationRegex().Match(normalized);
        if (!match.Success) return false;

        // Every unit group is optional, so this guard requires at least one unit to be present.
        if (!match.Groups[1].Success && !match.Groups[2].Success && !match.Groups[3].Success && !match.Groups[4].Success)
            return false;

        int h = ParseGroup(match.Groups[1]);
        int m = ParseGroup(match.Groups[2]);
        int s = ParseGroup(match.Groups[3]);
        // A digit run beyond int range makes int.Parse throw here instead of returning false.
        int fr = ParseGroup(match.Groups[4]);

        // Seconds carry into minutes and minutes into hours, so "90s" becomes 00:01:30:00. Frames
        // never carry and hours are never capped.
        if (s >= 60) { m += s / 60; s %= 60; }
        if (m >= 60) { h += m / 60; m %= 60; }

        result = new Timecode(h, m, s, fr);
        return true;
    }

    /// <summary>
    /// A unit that is absent from the input counts as zero.
    /// </summary>
    internal static int ParseGroup(System.Text.RegularExpressions.Group g) => g.Success ? int.Parse(g.Value) : 0;

    [GeneratedRegex(@"^(?:(\d+)\s*[hH])?\s*(?:(\d+)\s*[mM])?\s*(?:(\d+)\s*[sS])?\s*(?:(\d+)\s*[fF])?$", RegexOptions.CultureInvariant)]
    private static partial Regex FlexibleDurationRegex();

    /// <summary>
    /// Convert to total frames at a given frame rate.
    /// </summary>
    public long ToFrameNumber(FrameRate frameRate)
    {
        var fps = frameRate.FramesPerSecond;

        if (frameRate.IsDropFrame)
        {
            // Drop frame calculation
            // Drop 2 frames for 30fps DF, 4 frames for 60fps DF
            var dropFrames = fps == 30 ? 2 : 4;

            // Drop-frame skips labels at the start of every minute except each tenth. At 30 fps,
            // 00:10:00;00 gives 2 * (10 - 1) = 18 dropped, and 18000 - 18 = 17982.
            var totalMinutes = Hours * 60L + Minutes;
            var droppedFrames = dropFrames * (totalMinutes - totalMinutes / 10);

            var framesWithoutDrop = Hours * 3600L * fps + Minutes * 60L * fps + 
                                    Seconds * fps + Frames;

            return framesWithoutDrop - droppedFrames;
        }

        // Non-drop is plain positional arithmetic: 01:00:00:00 at 25 fps is 90000.
        return Hours * 3600L * fps + Minutes * 60L * fps + Seconds * fps + Frames;
    }

    /// <summary>
    /// Create timecode from total frame number.
    /// </summary>
    public static Timecode FromFrameNumber(long frameNumber, FrameRate frameRate)
    {
        // Negative counts are rejected, so AddFrames throws if it would go below zero.
        // SubtractFrames and AddMilliseconds clamp at zero first.
        if (frameNumber < 0)
            throw new ArgumentOutOfRangeException(nameof(frameNumber), "Frame number cannot be negative");

        var fps = frameRate.FramesPerSecond;

        if (frameRate.IsDropFrame)
        {
            var dropFrames = fps == 30 ? 2 : 4;
            // At 30 fps DF a minute holds 1798 frames, ten minutes hold 17982 and a day holds
            // 17982 * 144.
            var framesPerMinute = fps * 60 - dropFrames;
            var framesPer10Min = framesPerMinute * 10 + dropFrames;
            var framesPerDay = framesPer10Min * 6L * 24L;

            // Counts past one day wrap around, so hours stay below 24.
            frameNumber %= framesPerDay;

            long blocksOf10Min = frameNumber / framesPer10Min;
            long remainingFrames = frameNumber % framesPer10Min;

            long minutesOffset;
            // The first minute of each ten-minute block keeps all of its labels, for example 1800
            // frames at 30 fps.
            if (remainingFrames < fps * 60)
            {
                minutesOffset = 0;
            }
            else
            {
                // This removes the full first minute, counts the shortened minutes, then adds the
                // dropped labels back. Frame 1800 at 30 fps DF becomes remaining 0 + 2, which
                // gives 00:01:00;02.
                remainingFrames -= fps * 60;
                minutesOffset = 1 + remainingFrames / framesPerMinute;
                remainingFrames %= framesPerMinute;
                remainingFrames += dropFrames;
            }

            long totalMinutes = blocksOf10Min * 10 + minutesOffset;
            int h = (int)(totalMinutes / 60);
            int m = (int)(totalMinutes % 60);
            int s = (int)(remainingFrames / fps);
            int f = (int)(remainingFrames % fps);

            if (minutesOffset > 0 && f >= fps)
            {
                f -= fps;
                s++;
            }

            return new Timecode(h, m, s, f);
        }

        // This is a non-drop day wrap; the hours derived from the remainder stay in 0–23.
        frameNumber %= fps * 60L * 60L * 24L;

        int Frames = (int)(frameNumber % fps);
        long totalSec = frameNumber / fps;
        int Seconds = (int)(totalSec % 60);
        long totalMin = totalSec / 60;
        int Minutes = (int)(totalMin % 60);
        long totalHours = totalMin / 60;
        int Hours = (int)totalHours;

        return new Timecode(Hours, Minutes, Seconds, Frames);
    }

    /// <summary>
    /// Add frames to this timecode.
    /// </summary>
    public Timecode AddFrame(FrameRate frameRate)
    {
        return AddFrames(1, frameRate);
    }

    /// <summary>
    /// Add a specific number of frames.
    /// </summary>
    public Timecode AddFrames(int count, FrameRate frameRate)
    {
        var current = ToFrameNumber(frameRate);
        return FromFrameNumber(current + count, frameRate);
    }

    /// <summary>
    /// Add duration in milliseconds.
    /// </summary>
    public Timecode AddMilliseconds(long milliseconds, FrameRate frameRate)
    {
        // Milliseconds become frames at the fractional rate with rounding: 1000 ms at 29.97 rounds
        // to 30 frames.
        var framesToAdd = (long)Math.Round(milliseconds * frameRate.Fps / 1000.0);
        return FromFrameNumber(Math.Max(0, ToFrameNumber(frameRate) + framesToAdd), frameRate);
    }

    /// <summary>
    /// Subtract frames from this timecode.
    /// </summary>
    public Timecode SubtractFrames(int count, FrameRate frameRate)
    {
        var current = ToFrameNumber(frameRate);
        // This clamps at frame zero instead of letting FromFrameNumber throw.
        return FromFrameNumber(Math.Max(0, current - count), frameRate);
    }

    /// <summary>
    /// Get time span from start.
    /// </summary>
    public TimeSpan ToTimeSpan(FrameRate frameRate)
    {
        // The labels are read as nominal seconds, so drop-frame skipped labels are not compensated
        // here.
        var totalSeconds = Hours * 3600.0 + Minutes * 60.0 + Seconds + Frames / frameRate.Fps;
        return TimeSpan.FromSeconds(totalSeconds);
    }

    /// <summary>
    /// Create from duration on timeline.
    /// </summary>
    public static Timecode FromTimeSpan(TimeSpan timeSpan, FrameRate frameRate)
    {
        // The cast truncates: 1.0 s at 29.97 gives frame 29.
        return FromFrameNumber((long)(timeSpan.TotalSeconds * frameRate.Fps), frameRate);
    }

    /// <summary>
    /// Convert to milliseconds (approximate).
    /// </summary>
    public long ToMilliseconds(FrameRate? frameRate = null)
    {
        // When no rate is given, 30 fps is assumed.
        var fps = frameRate?.Fps ?? 30.0;
        var totalSeconds = Hours * 3600.0 + Minutes * 60.0 + Seconds + Frames / fps;
        return (long)(totalSeconds * 1000);
    }

    /// <summary>
    /// Check if timecode is valid for a given frame rate.
    /// </summary>
    public bool IsValid(FrameRate frameRate)
    {
        // Hours above 23 are invalid, matching the 24-hour wrap in FromFrameNumber.
        if (Hours < 0 || Hours > 23)
            return false;
        if (Minutes < 0 || Minutes > 59)
            return false;
        if (Seconds < 0 || Seconds > 59)
            return false;
        if (Frames < 0 || Frames >= frameRate.FramesPerSecond)
            return false;

        // Drop frame rules
        if (frameRate.IsDropFrame)
        {
            var dropFrames = frameRate.FramesPerSecond == 30 ? 2 : 4;
            // At 30 fps DF, 00:01:00;01 is a skipped label and is invalid, while 00:10:00;00 stays
            // valid.
            if (Seconds == 0 && Frames < dropFrames && Minutes % 10 != 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Compare two timecodes.
    /// </summary>
    public int CompareTo(Timecode other)
    {
        // Fields are compared from most to least significant, so equal labels at different rates
        // compare equal.
        var result = Hours.CompareTo(other.Hours);
        if (result != 0) return result;

        result = Minutes.CompareTo(other.Minutes);
        if (result != 0) return result;

        result = Seconds.CompareTo(other.Seconds);
        if (result != 0) return result;

        return Frames.CompareTo(other.Frames);
    }

    /// <summary>
    /// Each operator defers to CompareTo so ordering stays consistent.
    /// </summary>
    public static bool operator <(Timecode left, Timecode right) => left.CompareTo(right) < 0;
    public static bool operator <=(Timecode left, Timecode right) => left.CompareTo(right) <= 0;
    public static bool operator >(Timecode left, Timecode right) => left.CompareTo(right) > 0;
    public static bool operator >=(Timecode left, Timecode right) => left.CompareTo(right) >= 0;
}
