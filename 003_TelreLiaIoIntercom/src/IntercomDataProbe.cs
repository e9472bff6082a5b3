using System.Text.Json;
using TelreLia.Core.Media.TestPatterns;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Thin LiveKit-room wrapper used by the in-process intercom data-path test
/// runners. Wraps the bare LiveKit SDK just enough to send and receive
/// bps.test-shaped data packets.
/// </summary>
public sealed class IntercomDataProbe : IAsyncDisposable
{
    /// <summary>Default LiveKit topic. Receivers ignore topics that don't match this.</summary>
    public const string DefaultTopic = "bps.test.data";

    private readonly Room _room;
    private readonly DataChannelTestGenerator _generator;
    private readonly ILogger _logger;

    public string Identity { get; }
    public string GeneratorId => _generator.GeneratorId;

    /// <summary>Raised on the LiveKit reader thread for every parsed bps.test packet.</summary>
    public event Action<string, DataChannelTestPayload>? PayloadReceived;

    private IntercomDataProbe(Room room, DataChannelTestGenerator generator, string identity, ILogger logger)
    {
        _room = room;
        _generator = generator;
        Identity = identity;
        _logger = logger;
    }

    /// <summary>Connects to a LiveKit room and exposes the data-publish + data-receive paths.</summary>
    public static async Task<IntercomDataProbe> ConnectAsync(
        string rtcUrl,
        string token,
        string identity,
        string generatorId,
        bool subscribe = true,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        logger ??= NullLogger.Instance;

        var room = new Room();
        var probe = new IntercomDataProbe(room, new DataChannelTestGenerator(generatorId), identity, logger);

        if (subscribe)
        {
            // The handler is attached before ConnectAsync so packets arriving during the connect
            // are not missed.
            room.DataReceived += (_, args) =>
            {
                // A packet with no topic is accepted; one with a topic must be the default or
                // start with "bps.test".
                if (args.Topic is not null && args.Topic != DefaultTopic && !args.Topic.StartsWith("bps.test", StringComparison.Ordinal))
                    return;

                // JSON is tried first and binary second; a packet that parses as neither is
                // dropped without notice.
                if ((!DataChannelTestPayload.TryParseJson(args.Data, out var env) || env is null) &&
                    (!DataChannelTestPayload.TryParseBinary(args.Data, ref env) || env is null))
                    return;

                // A packet with no sending participant is reported with the sender "?".
                var fromIdentity = args.Participant?.Identity ?? "?";
                probe.PayloadReceived?.Invoke(fromIdentity, env);
            };
        }

        // With subscribe false, no receive handler is attached and tracks are not auto-subscribed,
        // so the probe only publishes.
        await room.ConnectAsync(rtcUrl, token, new RoomOptions { AutoSubscribe = subscribe });
        logger.LogInformation("Data probe '{Identity}' connected", identity);
        return probe;
    }

    /// <summary>Publishes <paramref name="count"/> reliable data packets on the LiveKit test topic.</summary>
    public async Task PublishAsync(
        int count,
        string contentPrefix = "pkt",
        string? routeHint = null,
        CancellationToken ct = default)
    {
        // A null local participant is taken to mean the probe is not connected.
        var lp = _room.LocalParticipant ?? throw new InvalidOperationException("Data probe is not connected");

        for (var i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Contents run from "prefix-0" to "prefix-(count-1)"; a count of zero or less
            // publishes nothing.
            var env = _generator.Next($"{contentPrefix}-{i}", routeHint);
            var json = env.ToJsonUtf8();
            await lp.PublishDataAsync(json, new DataPublishOptions { Reliable = true, Topic = DefaultTopic });
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect errors are swallowed so that disposal never throws.
        try { await _room.DisconnectAsync(); }
        catch { /* best-effort */ }
    }
}
