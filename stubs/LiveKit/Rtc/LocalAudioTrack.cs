// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc), which is not served; see Wire.cs for the transport.

using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>An audio track fed by an <see cref="AudioSource"/>.</summary>
public sealed class LocalAudioTrack : Track
{
    private LocalAudioTrack(string name, AudioSource source) : base(name, TrackKind.KindAudio)
    {
        Source = source;
    }

    /// <summary>The source whose frames the track sends.</summary>
    internal AudioSource Source { get; }

    /// <summary>Creates a track that sends what <paramref name="source"/> captures once published.</summary>
    public static LocalAudioTrack Create(string name, AudioSource source)
    {
        var track = new LocalAudioTrack(name, source);
        source.Attach(track);
        return track;
    }
}
