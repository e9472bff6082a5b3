/*
 * Combines a remote browser invite's media permissions with the venue's settings, read from venue
 * JSON. Each permission holds only if both sides allow it, and view-only from either side turns
 * all of them off.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreLia.Services.Cloud.Data.Model;

namespace TelreLia.Services.Cloud.RemoteBrowser;

/// <summary>
/// Effective permissions: invite ∩ venue.
/// </summary>
public static class RemoteBrowserOccupantSnapshot
{
    public sealed record EffectivePermissions(
        bool AllowAudio,
        bool AllowVideo,
        bool AllowScreenShare,
        bool ViewOnly);

    public static EffectivePermissions Merge(
        RemoteBrowserInvite invite,
        bool venueAllowAudio,
        bool venueAllowVideo,
        bool venueAllowScreenShare,
        bool venueViewOnly)
    {
        // For example, an invite allowing audio combined with a view-only venue yields AllowAudio
        // false and ViewOnly true.
        var vo = invite.ViewOnly || venueViewOnly;
        return new EffectivePermissions(
            AllowAudio: invite.AllowAudio && venueAllowAudio && !vo,
            AllowVideo: invite.AllowVideo && venueAllowVideo && !vo,
            AllowScreenShare: invite.AllowScreenShare && venueAllowScreenShare && !vo,
            ViewOnly: vo);
    }

    public static EffectivePermissions FromVenueJson(RemoteBrowserInvite invite, JsonElement root)
    {
        var venueViewOnly = ReadBool(root, "viewOnly", "ViewOnly", false);
        // Missing venue settings default to audio and video allowed, with screen sharing and
        // view-only off.
        var venueAllowAudio = ReadBool(root, "allowAudio", "AllowAudio", true);
        var venueAllowVideo = ReadBool(root, "allowVideo", "AllowVideo", true);
        var venueAllowShare = ReadBool(root, "allowScreenShare", "AllowScreenShare", false);
        return Merge(invite, venueAllowAudio, venueAllowVideo, venueAllowShare, venueViewOnly);
    }

    public static bool ReadBool(JsonElement root, string camel, string pascal, bool defaultValue = false)
    {
        // The camelCase name is tried first, and a value that is not a JSON boolean is skipped, so
        // {"allowAudio":"yes","AllowAudio":false} reads false.
        if (root.TryGetProperty(camel, out var el)
            && (el.ValueKind is JsonValueKind.True or JsonValueKind.False))
            return el.GetBoolean();
        if (root.TryGetProperty(pascal, out el)
            && (el.ValueKind is JsonValueKind.True or JsonValueKind.False))
            return el.GetBoolean();
        return defaultValue;
    }
}
