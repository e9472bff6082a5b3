/*
 * Covers small time-driven helpers: PTZ speed clamping and hold timeouts, remote browser slot
 * leases and slot events read against a settable clock, alpha transport as a fill and mask pair of
 * BGRA frames, and the identity stamps carried by generated test video frames and data channel
 * packets. Time comes in as a TimeProvider or as explicit timestamps, so no test sleeps.
 */
using TelreLia.Core.Intercom;
using TelreLia.Core.Media.TestPatterns;

namespace TelreLia.Tests.Core;

public class CoreIntercomMediaTests
{
    /// <summary>
    /// A TimeProvider whose current time moves only when the test sets Now, so expiry and hold
    /// periods are reached exactly.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Ptz_speeds_are_clamped_and_a_hold_without_refresh_releases_with_a_stop()
    {
        // Pan 1.5 comes back as -1: its magnitude is clamped to 1 and its sign is reversed, while
        // tilt 0.25 lies inside the range and passes through unchanged.
        Assert.Equal((-1f, 0.25f), PtzMotion.PanTiltSpeed(new PtzCommand(PanBy: 1.5f, TiltBy: 0.25f)));
        // Absolute zoom is clamped at zero from below.
        Assert.Equal(0f, PtzMotion.ClampZoomAbs(-2f));

        var hold = new PtzHoldWatch();
        var t0 = DateTimeOffset.UnixEpoch;
        hold.Accept(new PtzCommand(PanBy: 0.5f), t0);
        Assert.True(hold.IsHolding);
        // 200 ms is still inside the hold period, so no stop is produced yet.
        Assert.False(hold.TryTimeout(t0 + TimeSpan.FromMilliseconds(200), out _));
        Assert.True(hold.TryTimeout(t0 + PtzHoldWatch.HoldTimeout, out var stop));
        Assert.True(stop.Stop);
        Assert.False(hold.IsHolding);
        // A command with no motion is answered with a stop straight away.
        Assert.True(hold.Accept(new PtzCommand(), t0).Stop);
    }

    [Fact]
    public void Slot_leases_admit_one_occupant_expire_without_heartbeat_and_block_kicked_guests()
    {
        var clock = new ManualClock();
        var slots = new RemoteBrowserOccupancyTracker(clock);
        var changes = new List<(string slot, RemoteBrowserOccupant? who)>();
        slots.OccupancyChanged += (s, o) => changes.Add((s, o));

        Assert.Equal(RemoteBrowserOccupyResult.Occupied, slots.TryOccupy("s1", "guest-a", "Ann", viewOnly: false));
        // Occupying again as the same guest is not an error, and this call's view-only flag takes
        // effect, as the status check below shows.
        Assert.Equal(RemoteBrowserOccupyResult.AlreadyYours, slots.TryOccupy("s1", "guest-a", "", viewOnly: true));
        Assert.Equal(RemoteBrowserOccupyResult.Busy, slots.TryOccupy("s1", "guest-b", "Bob", viewOnly: false));
        Assert.Equal("viewing", RemoteBrowserOccupant.StatusOf(slots.Snapshot()["s1"]));

        clock.Now += RemoteBrowserOccupancyTracker.StaleAfter + TimeSpan.FromSeconds(1);
        // After StaleAfter with no heartbeat the lease has lapsed, so the late heartbeat is
        // refused and the slot is free for another guest.
        Assert.False(slots.Heartbeat("s1", "guest-a"));
        Assert.Equal(RemoteBrowserOccupyResult.Occupied, slots.TryOccupy("s1", "guest-b", "Bob", viewOnly: false));

        Assert.Equal("guest-b", slots.ForceRelease("s1")!.OccupantId);
        // ForceRelease returns the removed occupant and marks that guest, who is then refused with
        // Kicked rather than Busy.
        Assert.Equal(RemoteBrowserOccupyResult.Kicked, slots.TryOccupy("s1", "guest-b", "Bob", viewOnly: false));
        // Only changes of occupant raise OccupancyChanged: occupy, expiry, occupy, forced release.
        // The AlreadyYours call and the refused attempts raise nothing.
        Assert.Equal(new[] { "guest-a", null, "guest-b", null }, changes.Select(c => c.who?.OccupantId));
    }

    [Fact]
    public void Slot_events_report_media_only_after_the_hold()
    {
        var clock = new ManualClock();
        var detector = new RemoteBrowserSlotEventDetector(clock);
        Assert.Equal(new[] { RemoteBrowserSlotEvents.ClientConnected }, detector.Observe("s1", true, true, false));
        // Repeating the same observation before the hold has passed reports nothing new.
        Assert.Empty(detector.Observe("s1", true, true, false));
        clock.Now += RemoteBrowserSlotEvents.MediaHold;
        Assert.Contains(RemoteBrowserSlotEvents.ReceivingVideo, detector.Observe("s1", true, true, false));
        // Clearing the flags reports the loss at once, with no hold.
        Assert.Contains(RemoteBrowserSlotEvents.VideoLost, detector.Observe("s1", false, false, false));
    }

    [Fact]
    public void Alpha_split_and_composite_restore_the_alpha_channel()
    {
        // Two BGRA pixels: half-transparent red and opaque blue.
        byte[] bgra = { 0, 0, 128, 128, 255, 0, 0, 255 };
        // The fill keeps the colour and forces alpha to 255; the mask copies alpha into all three
        // colour bytes, also with alpha 255. So alpha 128 becomes mask grey 128 and alpha 255
        // becomes white.
        WebRtcAlpha.SplitFillAndMask(bgra, 2, 1, out var fill, out var mask);
        Assert.Equal(new byte[] { 0, 0, 128, 255, 255, 0, 0, 255 }, fill);
        Assert.Equal(new byte[] { 128, 128, 128, 255, 255, 255, 255, 255 }, mask);
        Assert.Equal(bgra, WebRtcAlpha.Composite(fill, 2, 1, mask, 2, 1));

        // A half-size mask is sampled nearest-neighbour.
        var wide = WebRtcAlpha.Composite(new byte[16], 4, 1, mask, 2, 1);
        Assert.Equal(new byte[] { 128, 128, 255, 255 }, new[] { wide[3], wide[7], wide[11], wide[15] });
        // A width of 3 does not match the 8-byte buffer of two pixels, so the split is refused.
        Assert.Throws<ArgumentException>(() => WebRtcAlpha.SplitFillAndMask(bgra, 3, 1, out _, out _));
    }

    [Fact]
    public void Test_pattern_frames_carry_their_generator_and_frame_number()
    {
        var generator = new VideoTestPatternGenerator("cam-7", 160, 90);
        // Frames are numbered from zero, so this call makes the next frame number 1.
        generator.NextBgra();
        var frame = generator.NextBgra(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(160 * 90 * 4, frame.Length);
        Assert.True(VideoFrameIdentity.TryRead(frame, 160, 90, out var id, out var number, out var ticks));
        Assert.Equal(("cam-7", 1u), (id, number));
        Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks, ticks);

        // Inverting the colour bytes of pixel 10 in the top row makes TryRead fail, so a damaged
        // stamp is refused rather than misread.
        for (var c = 0; c < 3; c++) frame[10 * 4 + c] ^= 0xFF;
        Assert.False(VideoFrameIdentity.TryRead(frame, 160, 90, out _, out _, out _));
    }

    [Fact]
    public void Data_channel_packets_parse_from_json_and_binary_and_refuse_other_bytes()
    {
        var generator = new DataChannelTestGenerator("probe-a");
        // This first packet takes sequence 0, so the next one carries 1.
        generator.Next("pkt-0");
        Assert.True(DataChannelTestPayload.TryParseJson(generator.Next("pkt-1", "route-x").ToJsonUtf8(), out var json));
        Assert.Equal(("probe-a", 1L, "pkt-1", "route-x"), (json!.GeneratorId, json.Sequence, json.Content, json.RouteHint));

        var binary = new List<byte>();
        // The binary layout built here is the magic value, the sequence, a second 64-bit value
        // that is not checked, then three strings, each after a 16-bit length: generator id,
        // content and route hint. BitConverter writes in host byte order.
        binary.AddRange(BitConverter.GetBytes(DataChannelTestPayload.BinaryMagic));
        binary.AddRange(BitConverter.GetBytes(7L));
        binary.AddRange(BitConverter.GetBytes(99L));
        foreach (var text in new[] { "probe-b", "hello", "" })
        {
            binary.AddRange(BitConverter.GetBytes((ushort)text.Length));
            binary.AddRange(System.Text.Encoding.UTF8.GetBytes(text));
        }
        DataChannelTestPayload? parsed = null;
        Assert.True(DataChannelTestPayload.TryParseBinary(binary.ToArray(), ref parsed));
        // An empty route hint comes back as null.
        Assert.Equal(("probe-b", 7L, "hello", (string?)null), (parsed!.GeneratorId, parsed.Sequence, parsed.Content, parsed.RouteHint));

        Assert.False(DataChannelTestPayload.TryParseJson("""{"type":"other","generatorId":"x"}"""u8.ToArray(), out _));
        // A buffer cut short to 30 bytes makes the parse return false.
        Assert.False(DataChannelTestPayload.TryParseBinary(binary.Take(30).ToArray(), ref parsed));
    }
}
