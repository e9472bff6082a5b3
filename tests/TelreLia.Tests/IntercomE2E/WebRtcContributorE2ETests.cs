/*
 * Starts a "Bars" video test source, then a contribute session that asks for it as return video,
 * with AutoNdi off. A phone Room joins with the session token and publishes a 440 Hz tone. An
 * operator Room, joined with a monitor token, must hear that tone under the session's identity. A
 * third Room joins the return-video room and must receive a 320×180 frame. The test then checks
 * the session is listed as a contribute source, stops the session and the test source, and expects
 * the lease to have no holders.
 */
using LiveKit.Rtc;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Intercom;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.IntercomE2E;

public sealed class WebRtcContributorE2ETests
{
    [Fact]
    public async Task A_contribute_session_publishes_its_audio_and_receives_the_generator_it_chose_as_return_video()
    {
        await using var rig = await IntercomE2ERig.StartAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var contributor = new WebRtcContributorService(rig.Intercom, rig.Tokens, rig.Registry,
            rig.Repository<WebRtcContributorRecipe>(), rig.Lease, NullLogger<WebRtcContributorService>.Instance);
        // The test source starts first so its id can be named as the session's return video.
        var bars = await contributor.StartTestSourceAsync("video", "Bars", cts.Token);
        Assert.True(bars.Live);

        var session = await contributor.StartSessionAsync(
            new StartContributeRequest(DisplayName: "Cam 2", DeviceName: "iPhone", ReturnVideoSourceId: bars.Id, AutoNdi: false),
            "127.0.0.1", cts.Token);
        Assert.True(session.SidecarReady);
        var phone = new Room();
        await phone.ConnectAsync(session.RtcUrl, session.RtcToken, new RoomOptions(), cts.Token);
        await RoomAudio.PublishToneAsync(phone, "mic", 440, cts.Token);
        var operatorRoom = new Room();
        // RoomAudio hooks TrackSubscribed, so it is attached before ConnectAsync to catch tracks
        // subscribed while connecting.
        var operatorHears = new RoomAudio(operatorRoom);
        await operatorRoom.ConnectAsync(rig.RtcUrl, rig.Tokens.GenerateToken("monitor:desk", session.RoomName, LiveKitGrantOptions.Monitor()),
            new RoomOptions(), cts.Token);
        // The phone's tone must arrive under session.Identity, showing the phone publishes as that
        // identity.
        Assert.True(await operatorHears.HearsAsync(session.Identity, 440, TimeSpan.FromSeconds(5)));

        var returnVideo = session.ReturnVideo;
        Assert.Equal(bars.RoomName, returnVideo.RoomName);
        var frame = new TaskCompletionSource<VideoFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        var returnRoom = new Room();
        // The handler is registered before connecting, for the same reason as RoomAudio above.
        returnRoom.TrackSubscribed += (_, e) =>
        {
            if (e.Track is not RemoteVideoTrack track) return;
            _ = Task.Run(async () =>
            {
                await using var stream = new VideoStream(track);
                // WithCancellation ends the wait if no frame arrives; the break after the first
                // frame disposes the stream.
                await foreach (var ev in stream.WithCancellation(cts.Token))
                {
                    // TrySetResult lets the first frame win if more than one video track starts a
                    // reader.
                    frame.TrySetResult(ev.Frame);
                    break;
                }
            });
        };
        await returnRoom.ConnectAsync(returnVideo.RtcUrl, returnVideo.RtcToken, new RoomOptions(), cts.Token);
        var received = await frame.Task.WaitAsync(cts.Token);
        Assert.Equal((320, 180), (received.Width, received.Height));
        // Four bytes per pixel: 320 × 180 × 4 = 230,400 bytes.
        Assert.Equal(320 * 180 * 4, received.DataBytes.Length);

        var sources = await contributor.ListSourcesAsync(cts.Token);
        Assert.Contains(sources, s => s.Id == session.SessionId && s.Kind == "contribute" && s.RoomName == session.RoomName);
        await contributor.StopSessionNowAsync(session.SessionId, cts.Token);
        Assert.Null(contributor.GetSession(session.SessionId));
        await contributor.StopTestSourceAsync(bars.Id, cts.Token);
        // The lease must have no holders once both the session and the test source are stopped.
        Assert.False(rig.Lease.HasHolders);

        await returnRoom.DisconnectAsync();
        await operatorRoom.DisconnectAsync();
        await phone.DisconnectAsync();
    }
}
