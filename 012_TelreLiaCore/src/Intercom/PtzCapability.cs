using System;
using System.Collections.Generic;

namespace TelreLia.Core.Intercom;

/// <summary>
/// A participant's PTZ capability: one flag per lever. Pan, tilt and zoom default on;
/// focus and iris default off.
/// </summary>
public sealed record PtzCapability(
    bool Pan = true,
    bool Tilt = true,
    bool Zoom = true,
    bool Focus = false,
    bool Iris = false);

/// <summary>
/// What a participant's media feed offers: whether PTZ is available, and the feature tokens
/// naming its levers.
/// </summary>
public sealed record MediaFeedCapabilities(bool Ptz, IReadOnlyList<string> Features);

/// <summary>
/// A PTZ command, independent of any transport. <see cref="PtzMotion"/> normalises it.
/// </summary>
public sealed record PtzCommand(
    float? PanBy = null,
    float? TiltBy = null,
    float? ZoomBy = null,
    float? ZoomTo = null,
    bool Stop = false);

/// <summary>
/// Wire tokens and declarations for PTZ capability: the participant attribute that marks
/// presence, the feed's feature tokens, and the NDI camera declaration.
/// </summary>
public static class PtzCapabilityTag
{
    /// <summary>Participant property carrying presence. Value: "1" supported, "0" not.</summary>
    public const string ParticipantAttribute = "bps.ptz";

    /// <summary>The only value token that enables; every other value is unsupported.</summary>
    public const string ParticipantAttributeValue = "1";

    /// <summary>The capability an NDI camera declares: pan, tilt and zoom.</summary>
    public static PtzCapability NdiCamera { get; } = new();

    /// <summary>
    /// The NDI camera declaration when <paramref name="supported"/>; otherwise no declaration.
    /// </summary>
    public static PtzCapability? FromNdi(bool supported) => supported ? NdiCamera : null;

    /// <summary>
    /// The feed's own word for a declaration: its levers as feature tokens.
    ///
    /// A declaration with no lever resolves to NO feed at all, so no consumer is told that
    /// PTZ is available where nothing can be driven.
    /// </summary>
    public static MediaFeedCapabilities? ToFeed(PtzCapability? capability)
    {
        // No declaration gives no feed, and so does a declaration with every lever off.
        if (capability is null) return null;

        // A capacity of 3 fits the default pan/tilt/zoom declaration; the list grows if focus or
        // iris is on.
        var features = new List<string>(3);
        // Tokens always come out in the fixed order pan, tilt, zoom, focus, iris, whatever the
        // record's field order.
        if (capability.Pan) features.Add("pan");
        if (capability.Tilt) features.Add("tilt");
        if (capability.Zoom) features.Add("zoom");
        if (capability.Focus) features.Add("focus");
        if (capability.Iris) features.Add("iris");
        // An all-off record returns null rather than Ptz: true with an empty feature list.
        if (features.Count == 0) return null;
        return new MediaFeedCapabilities(Ptz: true, Features: features);
    }

    /// <summary>
    /// The participant property map for a declaration; null when there is no declaration.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? ParticipantAttributes(PtzCapability? capability) =>
        capability is null
            ? null
            : new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [ParticipantAttribute] = ParticipantAttributeValue,
            };
}

/// <summary>
/// How a command's numbers land on the wire: speeds clamped to [-1, 1], absolute zoom to
/// [0, 1], and pan negated by <see cref="PanSign"/>.
/// </summary>
public static class PtzMotion
{
    /// <summary>The sign applied to pan speed.</summary>
    public const float PanSign = -1f;

    /// <summary>Clamp a unit speed into the range [-1, 1].</summary>
    public static float ClampSpeed(float value) => Math.Clamp(value, -1f, 1f);

    /// <summary>Clamp a normalised absolute zoom into the range [0, 1].</summary>
    public static float ClampZoomAbs(float value) => Math.Clamp(value, 0f, 1f);

    /// <summary>True when the command is an explicit stop or carries no axis at all.</summary>
    public static bool IsStop(PtzCommand cmd) =>
        cmd.Stop || (cmd.PanBy is null && cmd.TiltBy is null && cmd.ZoomBy is null && cmd.ZoomTo is null);

    /// <summary>
    /// Normalised (pan, tilt) speed: pan negated once, both clamped.
    /// Missing axes are zero, never "left unchanged".
    /// </summary>
    public static (float Pan, float Tilt) PanTiltSpeed(PtzCommand cmd)
    {
        // The speed is clamped first and then negated. A PanBy of 1.5 clamps to 1 and ships as -1,
        // and -0.3 ships as 0.3. A missing axis ships as 0, which stops that axis.
        var pan = PanSign * ClampSpeed(cmd.PanBy ?? 0f);
        var tilt = ClampSpeed(cmd.TiltBy ?? 0f);
        return (pan, tilt);
    }
}
