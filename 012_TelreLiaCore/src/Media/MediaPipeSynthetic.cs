/*
 * Produces repeatable fake MediaPipe-style results as nested string-keyed dictionaries of rounded
 * numbers, lists and strings. Generate turns the clock into seconds and the processor id into a
 * fixed phase, then sends both to the builder for the normalized processor type. Each builder
 * animates positions and scores with sines and cosines of that time, so successive calls trace
 * smooth motion and differently named processors drift out of step. ShouldSynthesize and
 * IsSyntheticSource read a processor's settings to decide whether these fake snapshots are
 * published instead of live data.
 */
using System.Text.Json;

namespace TelreLia.Core.Media;

/// <summary>
/// Deterministic MediaPipe-shaped landmark data for tests and offline dev.
/// </summary>
public static class MediaPipeSynthetic
{
    /// <summary>
    /// Generate one snapshot map compatible with the media-processor outputs and SHOW.MEDIA Lua access.
    /// </summary>
    public static Dictionary<string, object?> Generate(
        string processorType,
        IReadOnlyDictionary<string, JsonElement>? options,
        DateTimeOffset now,
        string? processorId = null)
    {
        // Fractional seconds since the Unix epoch; every builder feeds this into its sine terms,
        // so the output follows the clock and identical inputs give identical output.
        double t = now.ToUnixTimeMilliseconds() / 1000.0;
        double phase = PhaseOffset(processorId);
        // A null type becomes empty and falls to the error case; matching ignores surrounding
        // spaces and case, while the error text quotes the type as given.
        var type = (processorType ?? "").Trim().ToLowerInvariant();
        return type switch
        {
            "face-blendshapes" => FaceBlendshapes(t, phase, options),
            "face-mesh" => FaceMesh(t, phase, options),
            "pose" => Pose(t, phase, options),
            "hands" => Hands(t, phase, options),
            "gesture" => Gesture(t, phase, options),
            "people" => People(t, phase, options),
            "holistic" => Holistic(t, phase, options),
            "object-detection" => ObjectDetection(t, phase, options),
            _ => new Dictionary<string, object?>(StringComparer.Ordinal) { ["error"] = $"Unknown processor type '{processorType}'" },
        };
    }

    /// <summary>True when this processor should use synthetic shapes (configured or explicit source).</summary>
    public static bool IsSyntheticSource(MediaProcessor processor)
    {
        // Only a JSON true counts; a string "true" or a number does not. MediaProcessor creates
        // its options with a case-insensitive comparer, so any casing of the key matches.
        if (processor.Options.TryGetValue("synthetic", out var synth)
            && synth.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        var sourceKind = processor.SourceKind ?? "";
        if (sourceKind.Equals("generated", StringComparison.OrdinalIgnoreCase)
            || sourceKind.Equals("synthetic", StringComparison.OrdinalIgnoreCase)
            || sourceKind.Equals("generator", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Track ids are checked by prefix, case-insensitively, so "GEN:cam1" counts too.
        var sourceTrack = processor.SourceTrackId ?? "";
        return sourceTrack.StartsWith("gen:", StringComparison.OrdinalIgnoreCase)
            || sourceTrack.StartsWith("synthetic:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the API should publish synthetic snapshots for this processor.</summary>
    public static bool ShouldSynthesize(MediaProcessor processor)
    {
        // A disabled processor never synthesizes, whatever its mode.
        if (!processor.Enabled)
        {
            return false;
        }

        // A missing mode counts as auto; any value other than synthetic or live, typos included,
        // falls back to inspecting the source.
        var mode = (processor.RunMode ?? "auto").Trim().ToLowerInvariant();
        return mode switch
        {
            "synthetic" => true,
            "live" => false,
            _ => IsSyntheticSource(processor),
        };
    }

    private static Dictionary<string, object?> People(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        var maxResults = OptInt(options, "maxResults", 5);
        // Count swings between 1 and 1 + min(3, maxResults), then is capped at maxResults. With
        // the default 5, a sine of 1 gives 1 + floor(3) = 4 and a sine of -1 gives 1; with
        // maxResults 2, a sine of 1 gives 3, clamped to 2.
        var count = Math.Clamp(1 + (int)Math.Floor((Math.Sin(t * 0.15 + phase) + 1) * 0.5 * Math.Min(3, maxResults)), 1, maxResults);
        var people = new List<Dictionary<string, object?>>();
        for (var i = 0; i < count; i++)
        {
            // The i * 1.7 term gives each person its own phase, so figures walk independently.
            var walk = 0.5 + 0.38 * Math.Sin(t * 0.35 + phase + i * 1.7);
            var bobbing = 0.42 + 0.12 * Math.Sin(t * 0.22 + phase + i);
            var w = 0.16 + 0.04 * Math.Sin(t * 0.4 + i);
            var h = 0.48 + 0.08 * Math.Cos(t * 0.3 + i);
            var x = walk - w / 2;
            // Rows step down by 0.08 per index, and Box clamps a negative top to 0; centerY below
            // comes from the separate bobbing value, not from this box.
            var y = 0.28 + 0.08 * i - h / 2;
            people.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = i,
                ["label"] = "person",
                ["score"] = Round(0.86 + 0.1 * Math.Abs(Math.Sin(t + i))),
                ["bbox"] = Box(x, y, w, h),
                ["centerX"] = Round(walk),
                ["centerY"] = Round(bobbing),
            });
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["count"] = people.Count,
            ["people"] = people,
        };
    }

    private static Dictionary<string, object?> Pose(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        // One skeleton is always built; maxResults only caps personCount, which becomes 0 when
        // maxResults is 0 or less while landmarks stay filled.
        var maxResults = OptInt(options, "maxResults", 1);
        var walk = 0.5 + 0.2 * Math.Sin(t * 0.6 + phase);
        var swing = 0.12 * Math.Sin(t * 2.2 + phase);
        var landmarks = new List<Dictionary<string, object?>>();
        // One landmark per catalog name, in catalog order; names PoseAnchor does not list sit at
        // mid-body height 0.4.
        foreach (var (name, index) in MediaProcessorCatalog.PoseLandmarkNames.Select((n, i) => (n, i)))
        {
            var (x, y, z) = PoseAnchor(name, walk, swing);
            landmarks.Add(Landmark(name, x, y, z, visibility: 0.9));
        }

        // landmarks and worldLandmarks hold the same list instance.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["personCount"] = Math.Min(1, maxResults),
            ["landmarks"] = landmarks,
            ["worldLandmarks"] = landmarks,
        };
    }

    private static Dictionary<string, object?> Hands(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        var numHands = OptInt(options, "numHands", 2);
        var hands = new List<Dictionary<string, object?>>();
        // Left is added before Right, so Holistic reads index 0 as the left hand and index 1 as
        // the right; numHands below 1 gives no hands.
        if (numHands >= 1)
        {
            hands.Add(Hand("Left", 0.32 + 0.04 * Math.Sin(t + phase), 0.55, t, phase));
        }

        if (numHands >= 2)
        {
            // The extra phase of 1 keeps the right hand's finger wobble out of step with the left.
            hands.Add(Hand("Right", 0.68 + 0.04 * Math.Cos(t + phase), 0.55, t, phase + 1));
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["handCount"] = hands.Count,
            ["hands"] = hands,
        };
    }

    private static Dictionary<string, object?> Gesture(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        var names = MediaProcessorCatalog.GestureNames;
        // The modulus is Count - 1, so idx cycles over 0 to Count - 2; with eight names, 10.3 % 7
        // = 3.3 gives index 3. The guard below covers a negative remainder from a time before the
        // epoch.
        var idx = (int)Math.Floor(((t * 0.45 + phase) % (names.Count - 1)));
        if (idx < 0)
        {
            idx = 0;
        }

        var primary = names[idx];
        // numHands only decides whether the Left entry is added; the Right entry is always
        // present.
        var numHands = OptInt(options, "numHands", 2);
        var gestures = new List<Dictionary<string, object?>>
        {
            new(StringComparer.Ordinal)
            {
                ["hand"] = "Right",
                ["category"] = primary,
                ["score"] = Round(0.88 + 0.1 * Math.Abs(Math.Sin(t))),
            },
        };
        if (numHands >= 2)
        {
            gestures.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["hand"] = "Left",
                ["category"] = "None",
                ["score"] = Round(0.4 + 0.2 * Math.Abs(Math.Cos(t))),
            });
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["primary"] = primary,
            ["gestures"] = gestures,
        };
    }

    private static Dictionary<string, object?> FaceBlendshapes(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        _ = options;
        var blendshapes = new Dictionary<string, object?>(StringComparer.Ordinal);
        var categories = new List<Dictionary<string, object?>>();
        foreach (var name in MediaProcessorCatalog.ArkitBlendshapeNames)
        {
            // jawOpen, the smiles, the blinks and browInnerUp get their own curves, tongueOut
            // stays 0, and other names idle between 0.04 and 0.12, offset by name length. Blinks
            // raise the positive half of a fast sine to the 12th power, so they stay near 0 and
            // spike briefly (0.9^12 is about 0.28).
            double score = name switch
            {
                "jawOpen" => Clamp01(0.15 + 0.55 * (0.5 + 0.5 * Math.Sin(t * 2.4 + phase))),
                "mouthSmileLeft" or "mouthSmileRight" => Clamp01(0.25 + 0.4 * (0.5 + 0.5 * Math.Sin(t * 0.8 + phase))),
                "eyeBlinkLeft" or "eyeBlinkRight" => Clamp01(Math.Pow(Math.Max(0, Math.Sin(t * 3.1 + phase)), 12)),
                "browInnerUp" => Clamp01(0.1 + 0.2 * (0.5 + 0.5 * Math.Cos(t + phase))),
                "tongueOut" => 0,
                _ => Clamp01(0.04 + 0.08 * (0.5 + 0.5 * Math.Sin(t * 0.7 + phase + name.Length))),
            };
            // The same rounded score is stored twice: keyed by name for direct lookup, and as an
            // ordered list of categoryName/score pairs.
            blendshapes[name] = Round(score);
            categories.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["categoryName"] = name,
                ["score"] = Round(score),
            });
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["faceCount"] = 1,
            ["blendshapes"] = blendshapes,
            ["categories"] = categories,
        };
    }

    private static Dictionary<string, object?> FaceMesh(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        _ = options;
        // 468 points sit on an ellipse centred at (0.5, 0.42), 1.15 times taller than wide, whose
        // radius breathes between 0.20 and 0.24; names are the index as invariant-culture text.
        var landmarks = new List<Dictionary<string, object?>>(468);
        for (var i = 0; i < 468; i++)
        {
            var angle = (i / 468.0) * Math.PI * 2;
            var r = 0.22 + 0.02 * Math.Sin(t * 1.5 + phase + i * 0.02);
            landmarks.Add(Landmark(
                i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                0.5 + r * Math.Cos(angle),
                0.42 + r * 1.15 * Math.Sin(angle),
                0.02 * Math.Sin(t + i),
                0.95));
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["faceCount"] = 1,
            ["landmarks"] = landmarks,
        };
    }

    private static Dictionary<string, object?> Holistic(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        // All parts use the same time and phase, so this matches what the pose, face-mesh and
        // hands builders give at that moment.
        var pose = Pose(t, phase, options);
        var face = FaceMesh(t, phase, options);
        var hands = Hands(t, phase, options);
        var handsList = hands["hands"] as List<Dictionary<string, object?>>;
        // Missing hands become empty arrays rather than null, so leftHand and rightHand can always
        // be iterated.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["pose"] = pose["landmarks"],
            ["face"] = face["landmarks"],
            ["leftHand"] = handsList is { Count: > 0 } ? handsList[0]["landmarks"] : Array.Empty<object?>(),
            ["rightHand"] = handsList is { Count: > 1 } ? handsList[1]["landmarks"] : Array.Empty<object?>(),
        };
    }

    private static Dictionary<string, object?> ObjectDetection(
        double t,
        double phase,
        IReadOnlyDictionary<string, JsonElement>? options)
    {
        var maxResults = OptInt(options, "maxResults", 5);
        var labels = new[] { "person", "microphone", "laptop", "chair" };
        // Two detections unless maxResults is 1, so only the first two labels ever appear.
        var count = Math.Clamp(2, 1, maxResults);
        var detections = new List<Dictionary<string, object?>>();
        for (var i = 0; i < count; i++)
        {
            // Objects sit 0.2 apart horizontally and sway; each box is a fixed 0.2 by 0.32 centred
            // on (cx, cy).
            var cx = 0.25 + 0.2 * i + 0.08 * Math.Sin(t * 0.4 + phase + i);
            var cy = 0.45 + 0.1 * Math.Cos(t * 0.3 + i);
            detections.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = i,
                ["label"] = labels[i % labels.Length],
                ["score"] = Round(0.8 + 0.15 * Math.Abs(Math.Sin(t + i))),
                ["bbox"] = Box(cx - 0.1, cy - 0.16, 0.2, 0.32),
                ["centerX"] = Round(cx),
                ["centerY"] = Round(cy),
            });
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["count"] = detections.Count,
            ["detections"] = detections,
        };
    }

    private static Dictionary<string, object?> Hand(
        string handedness,
        double cx,
        double cy,
        double t,
        double phase)
    {
        var landmarks = new List<Dictionary<string, object?>>();
        foreach (var (name, i) in MediaProcessorCatalog.HandLandmarkNames.Select((n, idx) => (n, idx)))
        {
            // ring grows by a quarter per landmark and finger cycles 0–3. For i = 5: ring 1.25 and
            // finger 1, so x = cx ∓ 0.028 and y = cy - 0.0425 plus the wobble.
            var ring = i / 4.0;
            var finger = i % 4;
            // Left mirrors to negative x; any other handedness goes to positive x.
            var x = cx + (handedness == "Left" ? -1 : 1) * (0.01 + finger * 0.018);
            var y = cy - 0.08 + ring * 0.03 + 0.01 * Math.Sin(t * 3 + phase + i);
            landmarks.Add(Landmark(name, x, y, 0, visibility: 0.92));
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["handedness"] = handedness,
            ["landmarks"] = landmarks,
        };
    }

    private static (double X, double Y, double Z) PoseAnchor(string name, double walk, double swing)
    {
        // Heights run from 0.18 at the nose to 0.92 at the ankles; arms swing in depth and legs
        // sideways, each side opposite the other.
        return name switch
        {
            "nose" => (walk, 0.18, 0),
            "left_shoulder" => (walk - 0.08, 0.32, 0),
            "right_shoulder" => (walk + 0.08, 0.32, 0),
            "left_elbow" => (walk - 0.12, 0.46, swing),
            "right_elbow" => (walk + 0.12, 0.46, -swing),
            "left_wrist" => (walk - 0.14, 0.58, swing),
            "right_wrist" => (walk + 0.14, 0.58, -swing),
            "left_hip" => (walk - 0.05, 0.58, 0),
            "right_hip" => (walk + 0.05, 0.58, 0),
            "left_knee" => (walk - 0.05 + swing * 0.4, 0.76, 0),
            "right_knee" => (walk + 0.05 - swing * 0.4, 0.76, 0),
            "left_ankle" => (walk - 0.05 + swing * 0.7, 0.92, 0),
            "right_ankle" => (walk + 0.05 - swing * 0.7, 0.92, 0),
            _ => (walk, 0.4, 0),
        };
    }

    private static Dictionary<string, object?> Landmark(string name, double x, double y, double z, double visibility)
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = name,
            ["x"] = Round(x),
            ["y"] = Round(y),
            ["z"] = Round(z),
            ["visibility"] = Round(visibility),
        };
    }

    /// <summary>
    /// Position is clamped to 0–1 and size to 0.02–1 separately, so x + width can still exceed 1.
    /// </summary>
    private static Dictionary<string, object?> Box(double x, double y, double width, double height)
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["x"] = Round(Clamp01(x)),
            ["y"] = Round(Clamp01(y)),
            ["width"] = Round(Math.Clamp(width, 0.02, 1)),
            ["height"] = Round(Math.Clamp(height, 0.02, 1)),
        };
    }

    private static double PhaseOffset(string? id)
    {
        // Processors without an id all share phase 0 and move in step.
        if (string.IsNullOrWhiteSpace(id))
        {
            return 0;
        }

        unchecked
        {
            // The 31-multiplier hash depends only on the characters, so the phase is the same in
            // every process; overflow wraps inside the unchecked block.
            var hash = 17;
            foreach (var ch in id)
            {
                hash = hash * 31 + ch;
            }

            // The low 8 bits give 0–255, so the phase spans 0 to 6.375 radians, slightly more than
            // one sine cycle.
            return (hash & 0xFF) / 40.0;
        }
    }

    private static int OptInt(
        IReadOnlyDictionary<string, JsonElement>? options,
        string key,
        int fallback)
    {
        if (options is null || !options.TryGetValue(key, out var element))
        {
            return fallback;
        }

        // Numbers and numeric strings are both accepted and rounded to the nearest integer, with
        // ties going to even under Math.Round's default (2.5 gives 2); booleans, null and other
        // kinds use the fallback.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var n))
        {
            return (int)Math.Round(n);
        }

        if (element.ValueKind == JsonValueKind.String
            && double.TryParse(element.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out n))
        {
            return (int)Math.Round(n);
        }

        return fallback;
    }

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);

    /// <summary>
    /// Every fractional value in the output passes through here: four decimal places, with
    /// midpoints going away from zero.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);
}
