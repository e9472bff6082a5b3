namespace TelreLia.Io.Intercom;

/// <summary>
/// Per-identity grant builder. Each role picks the grant shape that
/// matches its server-side job; new roles get added here rather than ad-hoc
/// at call-sites so the architecture's role table stays the source of truth.
/// </summary>
public sealed record LiveKitGrantOptions
{
    /// <summary>
    /// This is init-only with a default of false, so a profile can publish only if its factory sets
    /// this. CanPublishSources only narrows what a publisher may send, and Station(false) limits it
    /// to the microphone.
    /// </summary>
    public bool CanPublish { get; init; }
    /// <summary>
    /// BridgePublisher is the only profile that turns subscribing off, because the ingest bridge
    /// only pushes audio into the room and never receives tracks.
    /// </summary>
    public bool CanSubscribe { get; init; }
    /// <summary>
    /// Every factory except Monitor sets this to true. Monitor leaves it at the default of false,
    /// so a monitoring seat cannot change its own metadata, and any new role that omits it gets the
    /// same restriction.
    /// </summary>
    public bool CanUpdateOwnMetadata { get; init; }

    /// <summary>
    /// Allow publishing arbitrary data packets (LiveKit "data channel"). Required for the
    /// ducking-control packet from the server ducking service to station bridges.
    /// </summary>
    public bool CanPublishData { get; init; }

    /// <summary>
    /// Optional whitelist of LiveKit track sources this identity may publish (e.g. only
    /// <c>"microphone"</c> for stations — no screen-share, no video). When <c>null</c>, the
    /// token server defaults to server-side <c>AllowedSources</c> (typically mic + camera).
    /// </summary>
    public IReadOnlyList<string>? CanPublishSources { get; init; }

    /// <summary>
    /// Marks the identity hidden from LiveKit participant lists (e.g. ducking service must not
    /// appear as a fake participant that operators see joining the room).
    /// </summary>
    public bool Hidden { get; init; }

    /// <summary>Station: publish mic (+ optional video when allowed), subscribe, data channel.</summary>
    public static LiveKitGrantOptions Station(bool allowVideo = true) => new()
    {
        CanPublish = true,
        CanSubscribe = true,
        CanUpdateOwnMetadata = true,
        CanPublishData = true, // ducking control packets arrive as data
        CanPublishSources = allowVideo ? null : new[] { "microphone" },
    };

    /// <summary>Browser listener: subscribe-only, may update its own metadata.</summary>
    public static LiveKitGrantOptions Listener() => new()
    {
        CanPublish = false,
        CanSubscribe = true,
        CanUpdateOwnMetadata = true,
    };

    /// <summary>RTMP ingest bridge: server publishes audio into the room.</summary>
    public static LiveKitGrantOptions BridgePublisher() => new()
    {
        CanPublish = true,
        CanSubscribe = false,
        CanUpdateOwnMetadata = true,
    };

    /// <summary>RTMP egress bridge: server subscribes to mix and pushes to RTMP.</summary>
    public static LiveKitGrantOptions BridgeSubscriber() => new()
    {
        CanPublish = false,
        CanSubscribe = true,
        CanUpdateOwnMetadata = true,
    };

    /// <summary>
    /// LLM participant: publishes AI voice tracks AND user-facing data events
    /// (transcripts, status), subscribes to everything, optionally hidden from the
    /// participant list when it is not currently active in a conversation.
    /// </summary>
    public static LiveKitGrantOptions LlmParticipant(bool hidden) => new()
    {
        CanPublish = true,
        CanSubscribe = true,
        CanUpdateOwnMetadata = true,
        CanPublishData = true,
        Hidden = hidden,
    };

    /// <summary>
    /// Read-only operator/monitor identity. Subscribe only,
    /// never publish; hidden from the participant list so a monitoring
    /// seat doesn’t ghost actual listeners.
    /// </summary>
    public static LiveKitGrantOptions Monitor() => new()
    {
        CanPublish = false,
        CanSubscribe = true,
        Hidden = true,
    };
}
