/*
 * Runs a remote browser slot through its whole life against a live server, with the services wired
 * by hand from rig parts. The event monitor is started first and every SlotEventRaised string is
 * queued in order. A LiveKit Room plays the browser: it joins with the slot's publish credentials,
 * publishes a 440 Hz tone and a camera track, and must bring the slot live with ClientConnected as
 * the first event. A camera-muted heartbeat must raise VideoLost without AudioLost. A kick must
 * drop the browser, raise AudioLost, leave the slot vacant, and refuse both a rejoin and a
 * heartbeat from that occupant.
 */
using System.Collections.Concurrent;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Intercom;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.IntercomE2E;

public sealed class RemoteBrowserSlotE2ETests
{
    /// <summary>
    /// Async variant of the polling helper with a fixed 8 second deadline, checked after each
    /// failed poll.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> condition, string what)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task A_browser_joins_a_slot_goes_live_mutes_its_camera_and_is_kicked_with_the_monitor_raising_each_edge()
    {
        await using var rig = await IntercomE2ERig.StartAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var contributor = new WebRtcContributorService(rig.Intercom, rig.Tokens, rig.Registry,
            rig.Repository<WebRtcContributorRecipe>(), rig.Lease, NullLogger<WebRtcContributorService>.Instance);
        var slots = new RemoteBrowserSlotService(rig.Repository<RemoteBrowserSlot>(), contributor, rig.Intercom,
            NullLogger<RemoteBrowserSlotService>.Instance);
        using var monitor = new RemoteBrowserSlotEventMonitor(slots, rig.Intercom, NullLogger<RemoteBrowserSlotEventMonitor>.Instance);
        // A concurrent queue keeps the raised events in order and can be read while the handler
        // adds to it.
        var events = new ConcurrentQueue<string>();
        monitor.SlotEventRaised += (_, e) => events.Enqueue(e);
        // The monitor starts before the join, or the ClientConnected edge checked later as the
        // first event could be missed.
        await monitor.StartAsync(cts.Token);
        var slot = await slots.UpsertAsync(new RemoteBrowserSlot { Name = "Guest 1" });

        // The occupant id "occ-1" is reused below for the heartbeats and the refused rejoin.
        var join = await slots.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("occ-1", "Ana"), "127.0.0.1", cts.Token);
        Assert.True(join.IsOk, join.Error);
        var publish = join.Payload!.Publish;
        Assert.Equal(slots.ContributeRoomName(slot.Id), publish.RoomName);
        var browser = new Room();
        // RunContinuationsAsynchronously keeps the awaiting test from running inline inside the
        // Disconnected handler.
        var dropped = new TaskCompletionSource<DisconnectReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        browser.Disconnected += (_, reason) => dropped.TrySetResult(reason);
        await browser.ConnectAsync(publish.RtcUrl, publish.RtcToken, new RoomOptions(), cts.Token);
        // Only the publish is awaited; the returned tone loop keeps running until cts is
        // cancelled.
        await RoomAudio.PublishToneAsync(browser, "mic", 440, cts.Token);
        using var camera = new VideoSource(64, 36);
        await browser.LocalParticipant!.PublishTrackAsync(camera.CreateTrack("camera"), null, cts.Token);

        await UntilAsync(async () => (await slots.GetStatusAsync(slot.Id))!.Status == "live", "the slot to go live");
        await UntilAsync(() => Task.FromResult(events.Contains(RemoteBrowserSlotEvents.ReceivingAudioVideo)), "receivingAudioVideo");
        // ClientConnected must come before every other edge, including ReceivingAudioVideo.
        Assert.Equal(RemoteBrowserSlotEvents.ClientConnected, events.First());

        Assert.True(await slots.HeartbeatAsync(slot.Id, "occ-1", cameraMuted: true));
        await UntilAsync(() => Task.FromResult(events.Contains(RemoteBrowserSlotEvents.VideoLost)), "videoLost");
        // Checked right after VideoLost: a muted camera must not count as lost audio.
        Assert.DoesNotContain(RemoteBrowserSlotEvents.AudioLost, events);

        await slots.KickAsync(slot.Id, cts.Token);
        // The browser side must see the kick as ParticipantRemoved, not as some other disconnect
        // reason.
        Assert.Equal(DisconnectReason.ParticipantRemoved, await dropped.Task.WaitAsync(cts.Token));
        await UntilAsync(() => Task.FromResult(events.Contains(RemoteBrowserSlotEvents.AudioLost)), "audioLost");
        Assert.Equal("vacant", (await slots.GetStatusAsync(slot.Id))!.Status);
        // After the kick the same occupant is refused with 403 and its heartbeat returns false.
        Assert.Equal(403, (await slots.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("occ-1", "Ana"), "127.0.0.1", cts.Token)).StatusCode);
        Assert.False(await slots.HeartbeatAsync(slot.Id, "occ-1"));

        await monitor.StopAsync(CancellationToken.None);
    }
}
