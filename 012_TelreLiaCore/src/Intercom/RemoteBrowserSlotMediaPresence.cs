namespace TelreLia.Core.Intercom;
using System.Linq;

/// <summary>Pure presence math for the hosted LiveKit probe.</summary>
public static class RemoteBrowserSlotMediaPresence
{
    /// <summary>
    /// These match the numeric Type values the code reads from LiveKit publications; any other
    /// value is ignored.
    /// </summary>
    public const int LiveKitAudio = 0;
    public const int LiveKitVideo = 1;

    /// <summary>
    /// Slot-flag fallback when a track is published but subscription has not landed yet.
    /// </summary>
    public static (bool Video, bool Audio) FromOccupancy(
        bool occupied,
        bool viewOnly,
        bool cameraMuted,
        bool microphoneMuted,
        bool allowVideo = true,
        bool allowAudio = true)
    {
        // An empty or view-only slot never counts as publishing, whatever the toggles say.
        if (!occupied || viewOnly)
        {
            return (false, false);
        }

        // Start-media toggles define what this in-point would have published.
        // Controller mute flags still win for instant local mute feedback.
        var video = allowVideo && !cameraMuted;
        var audio = allowAudio && !microphoneMuted;
        return (video, audio);
    }

    /// <summary>
    /// Map LiveKit remote publication <c>Type</c> ints from
    /// <c>/twirp/livekit.RoomService/ListParticipants</c> into video/audio flags.
    /// </summary>
    public static (bool Video, bool Audio) FromLiveKitTrackTypes(IEnumerable<int>? types)
    {
        var video = false;
        var audio = false;
        // A null list means no media, not an error.
        if (types is null)
        {
            return (video, audio);
        }

        foreach (var type in types)
        {
            if (type == LiveKitVideo)
            {
                video = true;
            }
            else if (type == LiveKitAudio)
            {
                audio = true;
            }
        }

        return (video, audio);
    }
}
