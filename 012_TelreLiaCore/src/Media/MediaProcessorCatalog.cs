using System.Collections.Generic;

namespace TelreLia.Core.Media;

/// <summary>
/// Description of a configurable parameter that a processor exposes.
/// The UI uses this metadata to render a slider, dropdown, or numeric
/// editor for each variable.
/// </summary>
public sealed record MediaProcessorVariableDef(
    string Key,
    string Label,
    string Type, // num | int | enum | bool | string
    object? DefaultValue,
    double? Min = null,
    double? Max = null,
    double? Step = null,
    IReadOnlyList<string>? EnumValues = null,
    string? Description = null);

/// <summary>One processor type definition in the server-driven palette.</summary>
/// <remarks>
/// <para>
/// <see cref="MediaPipeTask"/> is nullable: the discovery family +
/// <c>gate_release_mpu</c> are synthetic processors with no MediaPipe
/// task. For those entries the UI shows the variable form and lets the
/// user invoke the op, but does NOT call <c>/seek</c>.
/// </para>
/// </remarks>
public sealed record MediaProcessorTypeDef(
    string Id,
    string Label,
    string Description,
    string? MediaPipeTask,
    IReadOnlyList<MediaProcessorVariableDef> Variables,
    /// <summary>
    /// All JSON properties the running processor can emit. Empty for
    /// discovery processors whose output is event-only (no snapshot
    /// write).
    /// </summary>
    IReadOnlyList<string> OutputKeys);

/// <summary>
/// Server-side rate limiter for the seek/invoke endpoints. Enforces
/// the manifest's <c>maxRateHz</c> so a spammy client cannot back up
/// the engine.
/// </summary>
/// <remarks>
/// <para>
/// Minimum-interval semantics: per <c>processorId</c> we remember the
/// last admission timestamp. An incoming request is admitted iff
/// <c>now - lastAdmit &gt;= 1/maxRateHz</c>. If <c>maxRateHz</c> is
/// 0 (or unset), the limiter is a pass-through — caller declared
/// "no rate limit" semantics.
/// </para>
/// <para>
/// Rejection is the caller's problem: the caller decides how to report
/// a rejected request.
/// </para>
/// </remarks>
public sealed class MediaProcessorRateLimiter
{
    /// <summary>
    /// Ordinal keys mean ids differing only in case are limited separately.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _lastAdmitTicks =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Try to admit a request for the given processor. Returns
    /// <c>true</c> when the caller's <paramref name="now"/> is at
    /// least <c>1 / maxRateHz</c> seconds after the last admission
    /// (or when <paramref name="maxRateHz"/> is <c>0</c>, in which
    /// case the limiter is a pass-through). Records the admission
    /// time on success.
    /// </summary>
    public bool TryAdmit(string processorId, double maxRateHz, System.DateTimeOffset now)
    {
        // A blank id is refused before the rate check, so it is rejected even when the rate is 0.
        if (string.IsNullOrWhiteSpace(processorId)) return false;

        if (maxRateHz <= 0)
        {
            // No rate-limit semantics — pass through without recording
            // (so there's nothing to garbage-collect).
            return true;
        }

        // Rates below 0.01 Hz are floored, capping the interval at 100 seconds. For example, 4 Hz
        // gives 10,000,000 / 4 = 2,500,000 ticks (250 ms), and 0.001 Hz gives 1,000,000,000 ticks.
        var minIntervalTicks = (long)(System.TimeSpan.TicksPerSecond / System.Math.Max(0.01, maxRateHz));

        // Compare-and-swap loop: two concurrent callers that read the same timestamp cannot both
        // be admitted, because only one TryUpdate matches it.
        while (true)
        {
            if (!_lastAdmitTicks.TryGetValue(processorId, out var lastTicks))
            {
                if (_lastAdmitTicks.TryAdd(processorId, now.UtcTicks))
                    return true;
                // Lost race — re-read and retry.
                continue;
            }

            // A now earlier than the stored admission gives a negative gap, so it is rejected
            // until the clock passes last plus the interval.
            if (now.UtcTicks - lastTicks < minIntervalTicks)
                return false;

            if (_lastAdmitTicks.TryUpdate(processorId, now.UtcTicks, lastTicks))
                return true;
            // Lost race — re-read and retry.
        }
    }

    /// <summary>
    /// Reset the per-processor timestamp (used on pipeline reload so a
    /// fresh graph doesn't inherit the previous session's admission
    /// history).
    /// </summary>
    public void Reset(string processorId)
    {
        // Removing an unknown id is a no-op, and the next request is admitted as a first one.
        _lastAdmitTicks.TryRemove(processorId, out _);
    }
}

/// <summary>
/// The standard name lists that processor outputs are keyed by: MediaPipe's pose (33) and hand
/// (21) landmarks, its gesture recognizer's categories, and ARKit's 52 face blendshapes.
/// </summary>
public static class MediaProcessorCatalog
{
    /// <summary>MediaPipe pose landmarks, in index order 0-32.</summary>
    public static IReadOnlyList<string> PoseLandmarkNames { get; } = new[]
    {
        "nose", "left_eye_inner", "left_eye", "left_eye_outer", "right_eye_inner", "right_eye",
        "right_eye_outer", "left_ear", "right_ear", "mouth_left", "mouth_right", "left_shoulder",
        "right_shoulder", "left_elbow", "right_elbow", "left_wrist", "right_wrist", "left_pinky",
        "right_pinky", "left_index", "right_index", "left_thumb", "right_thumb", "left_hip",
        "right_hip", "left_knee", "right_knee", "left_ankle", "right_ankle", "left_heel",
        "right_heel", "left_foot_index", "right_foot_index",
    };

    /// <summary>MediaPipe hand landmarks, in index order 0-20.</summary>
    public static IReadOnlyList<string> HandLandmarkNames { get; } = new[]
    {
        "wrist", "thumb_cmc", "thumb_mcp", "thumb_ip", "thumb_tip", "index_finger_mcp",
        "index_finger_pip", "index_finger_dip", "index_finger_tip", "middle_finger_mcp",
        "middle_finger_pip", "middle_finger_dip", "middle_finger_tip", "ring_finger_mcp",
        "ring_finger_pip", "ring_finger_dip", "ring_finger_tip", "pinky_mcp", "pinky_pip",
        "pinky_dip", "pinky_tip",
    };

    /// <summary>MediaPipe gesture recognizer categories; "None" is last.</summary>
    public static IReadOnlyList<string> GestureNames { get; } = new[]
    {
        "Closed_Fist", "Open_Palm", "Pointing_Up", "Thumb_Down", "Thumb_Up", "Victory",
        "ILoveYou", "None",
    };

    /// <summary>ARKit face blendshapes (52).</summary>
    public static IReadOnlyList<string> ArkitBlendshapeNames { get; } = new[]
    {
        "browDownLeft", "browDownRight", "browInnerUp", "browOuterUpLeft", "browOuterUpRight",
        "cheekPuff", "cheekSquintLeft", "cheekSquintRight", "eyeBlinkLeft", "eyeBlinkRight",
        "eyeLookDownLeft", "eyeLookDownRight", "eyeLookInLeft", "eyeLookInRight", "eyeLookOutLeft",
        "eyeLookOutRight", "eyeLookUpLeft", "eyeLookUpRight", "eyeSquintLeft", "eyeSquintRight",
        "eyeWideLeft", "eyeWideRight", "jawForward", "jawLeft", "jawOpen", "jawRight",
        "mouthClose", "mouthDimpleLeft", "mouthDimpleRight", "mouthFrownLeft", "mouthFrownRight",
        "mouthFunnel", "mouthLeft", "mouthLowerDownLeft", "mouthLowerDownRight", "mouthPressLeft",
        "mouthPressRight", "mouthPucker", "mouthRight", "mouthRollLower", "mouthRollUpper",
        "mouthShrugLower", "mouthShrugUpper", "mouthSmileLeft", "mouthSmileRight",
        "mouthStretchLeft", "mouthStretchRight", "mouthUpperUpLeft", "mouthUpperUpRight",
        "noseSneerLeft", "noseSneerRight", "tongueOut",
    };
}
