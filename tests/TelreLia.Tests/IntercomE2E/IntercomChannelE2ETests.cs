/*
 * Tests end to end how IntercomService joins grant rights in the rig's LiveKit server. In an
 * audio-only channel a listen-only member hears a talker's 440 Hz tone, while publishing audio
 * from the listener and a camera from the talker both throw. A guest rejoining with its earlier
 * identity keeps it, the server drops the older connection as a duplicate identity, and one
 * participant is left.
 */
using LiveKit.Proto;
using LiveKit.Rtc;

namespace TelreLia.Tests.IntercomE2E;

public sealed class IntercomChannelE2ETests
{
    /// <summary>
    /// Upper bound on each wait for audio or a disconnect.
    /// </summary>
    private static readonly TimeSpan Within = TimeSpan.FromSeconds(5);

    /// <summary>Joins the channel through the intercom as <paramref name="user"/> and connects a room with what it hands out.</summary>
    private static async Task<(Room Room, RoomAudio Audio, string Identity)> JoinAsync(IntercomE2ERig rig, string channelId, string user)
    {
        // The join answers a tuple with status 200 on success; the error text serves as the
        // failure message.
        var (join, error, status) = await rig.Intercom.JoinChannelAsync(channelId, user, null, null, "127.0.0.1");
        Assert.True(status == 200, error);
        var room = new Room();
        var audio = new RoomAudio(room);
        // With AutoSubscribe, remote tracks are subscribed as they appear.
        await room.ConnectAsync(join!.RtcUrl, join.RtcToken, new RoomOptions { AutoSubscribe = true });
        return (room, audio, join.Identity);
    }

    [Fact]
    public async Task Joins_get_the_grants_of_the_channel_listen_only_cannot_talk_and_an_audio_only_channel_refuses_a_camera()
    {
        await using var rig = await IntercomE2ERig.StartAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var channel = await rig.Intercom.CreateChannelAsync("Comms", "voice", null, null, allowVideo: false);
        var (talker, _, talkerId) = await JoinAsync(rig, channel.Id, "ana");
        // The listener's token comes from a listen-only join.
        var (join, _, _) = await rig.Intercom.JoinChannelAsync(channel.Id, "ben", null, null, "127.0.0.1", listenOnly: true);
        var listener = new Room();
        var listenerHears = new RoomAudio(listener);
        await listener.ConnectAsync(join!.RtcUrl, join.RtcToken, new RoomOptions(), cts.Token);

        await RoomAudio.PublishToneAsync(talker, "mic", 440, cts.Token);
        Assert.True(await listenerHears.HearsAsync(talkerId, 440, Within));
        // The listen-only grant lets the listener hear but not publish, so its tone publish must
        // throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RoomAudio.PublishToneAsync(listener, "mic", 660, cts.Token));
        using var camera = new VideoSource(64, 36);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            talker.LocalParticipant!.PublishTrackAsync(camera.CreateTrack("camera"), null, cts.Token));

        cts.Cancel();
        await talker.DisconnectAsync();
        await listener.DisconnectAsync();
    }

    [Fact]
    public async Task A_returning_guest_keeps_its_identity_and_its_new_connection_replaces_the_old_one()
    {
        await using var rig = await IntercomE2ERig.StartAsync();
        var channel = await rig.Intercom.CreateChannelAsync("Stage", "voice", null, null);
        // No user name and a display name produce a guest identity.
        var (first, _, _) = await rig.Intercom.JoinChannelAsync(channel.Id, null, "Guest A", null, "127.0.0.1");
        var before = new Room();
        var replaced = new TaskCompletionSource<DisconnectReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Attached before connecting so the disconnect caused by the rejoin is recorded.
        before.Disconnected += (_, reason) => replaced.TrySetResult(reason);
        await before.ConnectAsync(first!.RtcUrl, first.RtcToken);

        // Passing the first identity asks the intercom to reuse it for the new join.
        var (again, _, _) = await rig.Intercom.JoinChannelAsync(channel.Id, null, "Guest A", first.Identity, "127.0.0.1");
        var after = new Room();
        await after.ConnectAsync(again!.RtcUrl, again.RtcToken);

        Assert.StartsWith("guest:", first.Identity);
        Assert.Equal(first.Identity, again.Identity);
        // The old room is dropped with DuplicateIdentity once the new one connects, leaving one
        // participant.
        Assert.Equal(DisconnectReason.DuplicateIdentity, await replaced.Task.WaitAsync(Within));
        Assert.Equal(first.Identity, Assert.Single(await rig.Intercom.GetParticipantsAsync(channel.Id)).Identity);
        await after.DisconnectAsync();
    }
}
