using System.Text.Json.Serialization;
using TelreLia.Core.Intercom;
using TelreLia.Io.Media;

namespace TelreLia.Io.Intercom;

/// <summary>Room information for one show slot.</summary>
public sealed record RemoteBrowserSourceRoomsResult(
        string SlotId,
        string SlotName,
        IReadOnlyList<RemoteBrowserSourceRoomInfo> Rooms
);

/// <summary>LiveKit join credentials for one browser IFB feed.</summary>
public sealed record RemoteBrowserFeedJoin(
        string SourceId,
        string Name,
        string Media,
        int Order,
        bool Default,
        WebRtcJoinDto Join,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MediaFeedCapabilities? Capabilities = null,
        double Gain = 1.0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? AdjustableGain = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RemoteBrowserSourceRoomInfo? RoomPresence = null);

/// <summary>Browser feed reference plus the server-owned local playback gain.</summary>
public sealed record RemoteBrowserFeedRef(
        string SourceId,
        string Name,
        int Order,
        double Gain = 1.0,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? AdjustableGain = null);
