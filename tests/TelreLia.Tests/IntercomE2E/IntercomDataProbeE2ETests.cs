/*
 * Tests data messages in an intercom channel room through three IntercomDataProbe connections with
 * Station or Listener tokens. Only the station sender's messages reach the receiving probe, in
 * order and carrying the sender's identity, generator id and route hint.
 */
using System.Collections.Concurrent;
using TelreLia.Core.Media.TestPatterns;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.IntercomE2E;

public sealed class IntercomDataProbeE2ETests
{
    [Fact]
    public async Task Data_published_by_one_probe_reaches_the_other_in_order_and_a_listener_may_not_send()
    {
        await using var rig = await IntercomE2ERig.StartAsync();
        var room = IntercomRoomNames.Channel(rig.Credentials.TenantId, "probe");
        await using var sender = await IntercomDataProbe.ConnectAsync(rig.RtcUrl,
            rig.Tokens.GenerateToken("probe:a", room, LiveKitGrantOptions.Station()), "probe:a", "gen-a", subscribe: false);
        await using var listener = await IntercomDataProbe.ConnectAsync(rig.RtcUrl,
            rig.Tokens.GenerateToken("probe:l", room, LiveKitGrantOptions.Listener()), "probe:l", "gen-l", subscribe: false);
        await using var receiver = await IntercomDataProbe.ConnectAsync(rig.RtcUrl,
            rig.Tokens.GenerateToken("probe:b", room, LiveKitGrantOptions.Station()), "probe:b", "gen-b");
        var received = new ConcurrentQueue<(string From, DataChannelTestPayload Payload)>();
        // Completes when the third payload arrives.
        var three = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.PayloadReceived += (from, payload) =>
        {
            received.Enqueue((from, payload));
            if (received.Count == 3) three.TrySetResult();
        };

        await listener.PublishAsync(2, "muted");
        await sender.PublishAsync(3, "cue", routeHint: "stage");
        await three.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // Contents are the prefix with index 0 to 2.
        Assert.Equal(new[] { "cue-0", "cue-1", "cue-2" }, received.Select(r => r.Payload.Content));
        Assert.All(received, r =>
        {
            Assert.Equal("probe:a", r.From);
            Assert.Equal("gen-a", r.Payload.GeneratorId);
            Assert.Equal("stage", r.Payload.RouteHint);
        });
        // Sequences must match their own sorted order.
        Assert.True(received.Select(r => r.Payload.Sequence).SequenceEqual(received.Select(r => r.Payload.Sequence).Order()));
    }
}
