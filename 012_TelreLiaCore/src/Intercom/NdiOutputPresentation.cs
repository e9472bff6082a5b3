using System;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Named policies for OUTPUT presentation (lost source + fit + anchor). A closed
/// named-policy surface: loose tokens are normalized to one canonical value each, and
/// unknown tokens fall back to a defined default.
/// </summary>
public static class NdiOutputPresentation
{
    // --- Lost-source policy --------------------------------------------------
    public const string LostStop = "stop";          // stoptransmitting
    public const string LostHoldLastFrame = "holdLastFrame"; // hold-last-frame
    public const string LostBlack = "black";
    public const string LostColorBars = "colorBars";
    public const string LostFadeToBlack = "fadeToBlack";

    /// <summary>
    /// Unknown, empty and null lost-policy tokens all resolve here, so a typo holds the last frame
    /// rather than cutting to black.
    /// </summary>
    public const string DefaultLost = LostHoldLastFrame;

    // --- Fit policy (active crop/fit) ----------------------------------------
    public const string FitFit = "fit";             // aspect-preserving letterbox/pillarbox
    public const string FitFill = "fill";           // center crop to fill the frame
    public const string FitScale = "scale";         // stretch to frame (distorts)

    /// <summary>
    /// Unknown fit tokens crop to fill the frame; they are never letterboxed or stretched.
    /// </summary>
    public const string DefaultFit = FitFill;

    public const string DefaultAnchor = "middle-center";

    /// <summary>
    /// These lists are the full accepted sets: each Normalize method ends by scanning one, so a
    /// token added here is accepted in any case and returned in this spelling.
    /// </summary>
    public static readonly string[] LostModes =
        { LostHoldLastFrame, LostStop, LostBlack, LostColorBars, LostFadeToBlack };
    public static readonly string[] FitModes = { FitFit, FitFill, FitScale };
    public static readonly string[] Anchors =
    {
        "upper-left",  "upper-center",  "upper-right",
        "middle-left", "middle-center", "middle-right",
        "lower-left",  "lower-center",  "lower-right",
    };

    /// <summary>
    /// Normalize a lost-policy token. Unknown/empty values fall back to
    /// <c>holdLastFrame</c> (the operator default), never black. Accepts the
    /// spelled aliases but renders a canonical token.
    /// </summary>
    public static string NormalizeLost(string? raw)
    {
        // A null token becomes empty, which matches no alias or mode and so falls through to
        // DefaultLost.
        var s = (raw ?? "").Trim();
        if (s.Equals("hold", StringComparison.OrdinalIgnoreCase)
            || s.Equals("last", StringComparison.OrdinalIgnoreCase)
            || s.Equals("hold-last-frame", StringComparison.OrdinalIgnoreCase)
            || s.Equals("hold_last_frame", StringComparison.OrdinalIgnoreCase)) return LostHoldLastFrame;
        // The canonical stop token is "stop", so "stopTransmitting" needs its own alias.
        if (s.Equals("stopTransmitting", StringComparison.OrdinalIgnoreCase)
            || s.Equals("off", StringComparison.OrdinalIgnoreCase)) return LostStop;
        if (s.Equals("fade", StringComparison.OrdinalIgnoreCase)
            || s.Equals("fade-to-black", StringComparison.OrdinalIgnoreCase)
            || s.Equals("fade_to_black", StringComparison.OrdinalIgnoreCase)) return LostFadeToBlack;
        if (s.Equals("bars", StringComparison.OrdinalIgnoreCase)
            || s.Equals("color-bars", StringComparison.OrdinalIgnoreCase)) return LostColorBars;
        // Aliases are checked before this scan; a canonical token in any case, such as "BLACK",
        // still comes back in its canonical spelling.
        foreach (var m in LostModes)
            if (m.Equals(s, StringComparison.OrdinalIgnoreCase)) return m;
        return DefaultLost;
    }

    /// <summary>
    /// Normalize a fit token. Legacy UI tokens contain/cover/stretch map onward; anything
    /// unknown falls back to <c>fill</c>.
    /// </summary>
    public static string NormalizeFit(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Equals("contain", StringComparison.OrdinalIgnoreCase)
            || s.Equals("letterbox", StringComparison.OrdinalIgnoreCase)
            || s.Equals("pillarbox", StringComparison.OrdinalIgnoreCase)) return FitFit;
        if (s.Equals("cover", StringComparison.OrdinalIgnoreCase)
            || s.Equals("crop", StringComparison.OrdinalIgnoreCase)) return FitFill;
        if (s.Equals("stretch", StringComparison.OrdinalIgnoreCase)) return FitScale;
        foreach (var m in FitModes)
            if (m.Equals(s, StringComparison.OrdinalIgnoreCase)) return m;
        return DefaultFit;
    }

    /// <summary>
    /// Normalize an anchor token to one of nine canonical values. Accepts the shorthand
    /// corner/compass names plus the hyphenated canonical form.
    /// Unknown stays <c>middle-center</c>.
    /// </summary>
    public static string NormalizeAnchor(string? raw)
    {
        // The token is lower-cased and underscores become hyphens before the switch, so "Top_Left"
        // and "TOP-LEFT" both reach "top-left".
        var s = (raw ?? "").Trim().ToLowerInvariant().Replace('_', '-');
        s = s switch
        {
            "top-left" or "nw" => "upper-left",
            "top" or "top-center" or "n" => "upper-center",
            "ne" or "top-right" => "upper-right",
            "left" or "w" => "middle-left",
            "center" or "middle" or "c" => DefaultAnchor,
            "right" or "e" => "middle-right",
            "sw" or "bottom-left" => "lower-left",
            "bottom" or "bottom-center" or "s" => "lower-center",
            "se" or "bottom-right" => "lower-right",
            _ => s,
        };
        // Tokens the switch passed through unchanged must still be one of the nine; for example
        // "upper-middle" falls back to middle-center.
        foreach (var k in Anchors)
            if (k.Equals(s, StringComparison.OrdinalIgnoreCase)) return k;
        return DefaultAnchor;
    }

    /// <summary>
    /// The (xWeight, yWeight) point a target aspect should align on, per an anchor token.
    /// x: 0 left/1 right · y: 0 upper/1 lower. Middle → 0.5. Total, never throws.
    /// </summary>
    public static (double X, double Y) AnchorWeights(string? anchor)
    {
        // NormalizeAnchor always yields a "row-column" token, so the split gives two parts. For
        // example, "se" becomes lower-right, giving (1, 1), and "top" becomes upper-center, giving
        // (0.5, 0).
        var a = NormalizeAnchor(anchor).Split('-');
        var y = a[0] switch { "upper" => 0d, "lower" => 1d, _ => 0.5 };
        var x = a.Length > 1
            ? a[1] switch { "left" => 0d, "right" => 1d, _ => 0.5 }
            : 0.5;
        return (x, y);
    }
}
