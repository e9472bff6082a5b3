/*
 * Reads the internal FFI handles of LiveKit publications and tracks through reflection and sends
 * raw FFI requests on them. DemandAll walks every remote participant except loop identities and
 * passes each publication to Demand. Demand applies the video and audio filters, subscribes, and
 * for video calls DemandProgramLayer. Every SetSubscribed call and FFI send swallows its
 * exceptions, so a step that throws does not stop the steps after it.
 */
using System.Reflection;
using LiveKit.Proto;
using LiveKit.Rtc;
using LiveKit.Rtc.Internal;
using TelreLia.Core.Intercom;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Forces full program quality on headless remote subscriptions: after SetSubscribed,
/// enables the publication, sends dimension hints and requests the high quality layer.
/// </summary>
internal static class LiveKitHeadlessSubscribe
{
    public const uint ProgramWidth = 1920;
    public const uint ProgramHeight = 1080;

    /// <summary>
    /// Resolved once with non-public lookup allowed. When the property is absent this stays null,
    /// TryHandleId returns false, and the publication-level requests are skipped.
    /// </summary>
    private static readonly PropertyInfo? PublicationHandle =
        typeof(TrackPublication).GetProperty("Handle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    private static readonly PropertyInfo? TrackHandle =
        typeof(Track).GetProperty("Handle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    public static bool IsVideoPublication(RemoteTrackPublication pub)
    {
        if (pub == null) return false;
        if (pub.Kind == TrackKind.KindVideo) return true;
        string kind = pub.Kind.ToString() ?? "";
        // Fallback for kind values other than KindVideo: any enum name containing "video", in any
        // letter case, counts as video.
        return kind.ToLowerInvariant().Contains("video", StringComparison.Ordinal);
    }

    public static bool IsLoopIdentity(string identity)
        => IntercomSourceShare.IsLoopIdentity(identity);

    public static void DemandAll(Room room, bool video = true, bool audio = true)
    {
        foreach (var participant in room.RemoteParticipants.Values)
        {
            if (IsLoopIdentity(participant.Identity)) continue;
            foreach (var publication in participant.TrackPublications.Values)
                Demand(publication as RemoteTrackPublication, video, audio);
        }
    }

    public static void Demand(RemoteTrackPublication? pub, bool video = true, bool audio = true)
    {
        if (pub is null) return;
        bool isVideo = IsVideoPublication(pub);
        // Example: with video false, a video publication returns here without being subscribed,
        // while audio publications go on to SetSubscribed.
        if (isVideo && !video) return;
        if (!isVideo && !audio) return;

        try { pub.SetSubscribed(true); } catch { }
        if (isVideo) DemandProgramLayer(pub);
    }

    /// <summary>Stronger than SetSubscribed: enables the publication and track and requests the high layer at program size.</summary>
    public static void DemandProgramLayer(RemoteTrackPublication? pub)
    {
        if (pub is null || !IsVideoPublication(pub)) return;
        try { pub.SetSubscribed(true); } catch { }

        // The three publication requests go out only when a nonzero handle id is found, in the
        // order enable, dimension hint, high quality.
        if (TryHandleId(PublicationHandle, pub, out ulong pubHandle))
        {
            Send(new FfiRequest
            {
                EnableRemoteTrackPublication = new EnableRemoteTrackPublicationRequest
                {
                    TrackPublicationHandle = pubHandle,
                    Enabled = true,
                },
            });
            Send(new FfiRequest
            {
                UpdateRemoteTrackPublicationDimension = new UpdateRemoteTrackPublicationDimensionRequest
                {
                    TrackPublicationHandle = pubHandle,
                    Width = ProgramWidth,
                    Height = ProgramHeight,
                },
            });
            Send(new FfiRequest
            {
                SetRemoteTrackPublicationQuality = new SetRemoteTrackPublicationQualityRequest
                {
                    TrackPublicationHandle = pubHandle,
                    Quality = VideoQuality.QualityHigh,
                },
            });
        }

        // The track-level enable needs pub.Track to be set; when it is null, only the
        // publication-level requests are sent.
        if (pub.Track != null && TryHandleId(TrackHandle, pub.Track, out ulong trackHandle))
        {
            Send(new FfiRequest
            {
                EnableRemoteTrack = new EnableRemoteTrackRequest
                {
                    TrackHandle = trackHandle,
                    Enabled = true,
                },
            });
        }
    }

    private static bool TryHandleId(PropertyInfo? prop, object target, out ulong handleId)
    {
        handleId = 0;
        if (prop is null) return false;
        try
        {
            // Anything other than a valid FfiHandle returns false, and a zero HandleId also counts
            // as no handle, so handleId is 0 on every false return.
            if (prop.GetValue(target) is not FfiHandle handle || handle.IsInvalid) return false;
            handleId = handle.HandleId;
            return handleId != 0;
        }
        catch { return false; }
    }

    private static void Send(FfiRequest request)
    {
        // The FFI response is discarded, and exceptions are swallowed so that one request that
        // throws does not stop the requests after it.
        try { FfiClient.Instance.SendRequest(request); } catch { }
    }
}
