/*
 * Bridges each enabled source member that includes audio or video from its source's room into its
 * channel's room, one base-runner worker per member id. Each attempt looks up the source again,
 * derives both room names, and issues a subscriber token for the source room and a publisher token
 * for the channel room. Both tokens use the identity bridge-src-{memberId}. The attempt then runs
 * an IntercomSourceBridge until it ends, and retries every 3 s after failures.
 */
using Microsoft.Extensions.Logging;
using TelreLia.Core.Intercom;
using SourceMemberEntry = (string ChannelId, TelreLia.Core.Intercom.IntercomChannelSourceMember Member);

namespace TelreLia.Io.Intercom;

/// <summary>
/// Runs the enabled source members of the intercom channels: each one bridges its source's room
/// into the channel's room through an <see cref="IntercomSourceBridge"/> as <c>bridge-src-{memberId}</c>.
/// Rebuilt when the channels change.
/// </summary>
public sealed class IntercomSourceBridgeRunner : IntercomRunnerBase<SourceMemberEntry>
{
    private readonly WebRtcContributorService _contributor;
    private readonly LiveKitRoomServiceClient _rooms;

    public IntercomSourceBridgeRunner(
        IntercomService intercom,
        WebRtcContributorService contributor,
        LiveKitTokenService tokens,
        LiveKitRoomServiceClient rooms,
        ILoggerFactory loggerFactory)
        : base(intercom, tokens, loggerFactory, "Intercom source member reconcile failed")
    {
        _contributor = contributor;
        _rooms = rooms;
    }

    protected override async Task<Dictionary<string, SourceMemberEntry>> GetWantedAsync()
    {
        var wanted = new Dictionary<string, SourceMemberEntry>(StringComparer.Ordinal);
        foreach (var channel in await Intercom.GetChannelsAsync())
        {
            // Members that include neither audio nor video are left out, so they get no worker.
            foreach (var member in channel.SourceMembers.Where(m => m.Enabled && (m.IncludeAudio || m.IncludeVideo)))
                wanted[member.Id] = (channel.Id, member);
        }
        return wanted;
    }

    /// <summary>
    /// The source's display name is not part of the signature. A rename is picked up only on the
    /// next reconnect.
    /// </summary>
    protected override string Signature(SourceMemberEntry entry)
        => $"{entry.ChannelId}|{entry.Member.SourceId}|{entry.Member.IncludeAudio}|{entry.Member.IncludeVideo}|" +
           $"{entry.Member.DefaultVolume}";

    protected override async Task RunAsync(SourceMemberEntry entry, CancellationToken ct)
    {
        var (channelId, member) = entry;
        var bridge = new IntercomSourceBridge(LoggerFactory.CreateLogger<IntercomSourceBridge>());
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!await SidecarReadyAsync(ct))
                {
                    await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                var tenant = Intercom.TenantId;
                // The source list is read again on every attempt, so a changed room name or
                // display name is used after a reconnect.
                var source = (await _contributor.ListSourcesAsync(ct))
                    .FirstOrDefault(s => string.Equals(s.Id, member.SourceId, StringComparison.Ordinal));
                // When the source is not listed, the room is built from the sanitized source id in
                // the channel tenant's naming scheme.
                var sourceRoom = source?.RoomName
                                 ?? IntercomRoomNames.Source(tenant, WebRtcContributorService.SanitizeId(member.SourceId));
                var destRoom = IntercomRoomNames.Channel(tenant, channelId);
                // The tokens and room service are taken from the same active server, or from the
                // local SFU when none is active.
                var server = Intercom.ResolveActiveWebRtcServer();
                var tokens = server?.Tokens ?? Tokens;
                var identity = "bridge-src-" + member.Id;
                var destName = source?.Name ?? member.SourceId;
                // The same identity appears in both rooms: it subscribes in the source room and
                // publishes in the channel room.
                var sourceToken = tokens.GenerateToken(identity, sourceRoom, LiveKitGrantOptions.BridgeSubscriber(),
                    name: destName, ttl: TimeSpan.FromDays(7));
                var destToken = tokens.GenerateToken(identity, destRoom, LiveKitGrantOptions.BridgePublisher(),
                    name: destName, ttl: TimeSpan.FromDays(7));
                // Awaits the whole bridge session. If it returns normally, the loop starts a new
                // attempt at once.
                await bridge.RunAsync(Intercom.BuildLoopbackRtcUrl(), sourceToken, destToken, destName, destRoom,
                    sourceRoom, member.DefaultVolume, member.IncludeAudio, member.IncludeVideo,
                    server?.RoomService ?? _rooms, RtcLinkCounters.Current, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Intercom source member {Member} ({Source} → channel {Channel}) failed; retrying",
                    member.Id, member.SourceId, channelId);
                // Cancellation during the retry delay ends the worker.
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
            }
        }
    }
}
