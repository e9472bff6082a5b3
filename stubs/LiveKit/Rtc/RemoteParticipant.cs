// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using System.Collections.Concurrent;

namespace LiveKit.Rtc;

/// <summary>Another participant of the room.</summary>
public sealed class RemoteParticipant
{
    private readonly ConcurrentDictionary<string, TrackPublication> _publications = new();

    internal RemoteParticipant(string sid, string identity, string name)
    {
        Sid = sid;
        Identity = identity;
        Name = name;
    }

    /// <summary>Server-assigned participant id.</summary>
    public string Sid { get; }

    /// <summary>The identity of the participant's token.</summary>
    public string Identity { get; }

    /// <summary>Display name from the participant's token.</summary>
    public string Name { get; }

    /// <summary>The participant's tracks by track id.</summary>
    public IReadOnlyDictionary<string, TrackPublication> TrackPublications => _publications;

    /// <summary>Adds a publication; false when one with that id is known already.</summary>
    internal bool AddPublication(RemoteTrackPublication publication)
        => _publications.TryAdd(publication.Sid, publication);

    /// <summary>Removes a publication by track id.</summary>
    internal RemoteTrackPublication? RemovePublication(string sid)
        => _publications.TryRemove(sid, out var publication) ? publication as RemoteTrackPublication : null;
}
