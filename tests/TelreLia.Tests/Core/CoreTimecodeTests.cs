/*
 * Tests timecode arithmetic at drop-frame and non-drop rates, a slot manager that plays, pauses at
 * auto points, jumps to presets and follows external time, and storing a slot with its frame rate
 * in a LiteDbRepository.
 */
using TelreLia.Core.Storage;
using TelreLia.Core.Timecode;
using Tc = TelreLia.Core.Timecode.Timecode;

namespace TelreLia.Tests.Core;

public class CoreTimecodeTests
{
    [Fact]
    public void Drop_frame_labels_skip_two_frames_each_minute_but_every_tenth()
    {
        var df = FrameRate.Fps29_97DropFrame;
        // Frame 1800 is one minute in at 30 labels a second, and labels 00 and 01 of minute one do
        // not exist, so it reads 00:01:00;02.
        Assert.Equal(new Tc(0, 1, 0, 2), Tc.FromFrameNumber(1800, df));
        // Ten minutes hold 18000 labels less two for each of the nine minutes that drop: 18000 -
        // 18 = 17982.
        Assert.Equal(17982, new Tc(0, 10, 0, 0).ToFrameNumber(df));
        Assert.Equal(new Tc(0, 1, 0, 2), new Tc(0, 0, 59, 29).AddFrame(df));
        // Labels 00 and 01 are invalid at every minute except multiples of ten.
        Assert.False(new Tc(0, 1, 0, 0).IsValid(df));
        Assert.True(new Tc(0, 10, 0, 0).IsValid(df));

        // Non-drop rates count every label and wrap at 24 hours.
        Assert.Equal(new Tc(0, 0, 1, 0), new Tc(0, 0, 0, 24).AddFrame(FrameRate.Fps25));
        // Stepping past the last frame of the day wraps to zero.
        Assert.Equal(Tc.Zero, new Tc(23, 59, 59, 23).AddFrame(FrameRate.Fps24));
    }

    [Fact]
    public void Slots_play_hit_auto_points_jump_to_presets_and_chase_external_time()
    {
        var manager = new TimecodeSlotManager();
        var slot = manager.CreateSlot("Main", FrameRate.Fps25);
        slot.AutoPoints.Add(new TimecodeAutoPoint { Timecode = new Tc(0, 0, 0, 3), Action = AutoPointAction.Pause });
        var preset = new TimePreset { Timecode = new Tc(0, 1, 0, 0), Behavior = PresetBehavior.JumpAndPlay };
        slot.Presets.Add(preset);
        var triggered = 0;
        manager.AutoPointTriggered += (_, _) => triggered++;

        manager.StartSlot(slot.Id);
        // Five advances are asked for, but the slot stops at frame 3, where the pause point fires
        // once.
        for (var i = 0; i < 5; i++) manager.AdvancePlayingSlots();
        Assert.Equal(new Tc(0, 0, 0, 3), slot.CurrentTimecode);
        Assert.Equal(SlotState.Paused, slot.State);
        Assert.Equal(1, triggered);

        Assert.True(manager.JumpToPreset(slot.Id, preset.Id));
        Assert.Equal(SlotState.Playing, slot.State);
        // Jumping to a preset runs the slot on its own clock.
        Assert.Equal(SyncStatus.Internal, slot.SyncStatus);
        manager.AdvancePlayingSlots();
        // Playback continues from the preset, one frame per advance.
        Assert.Equal(new Tc(0, 1, 0, 1), slot.CurrentTimecode);

        var chase = manager.CreateSlot("Chase", FrameRate.Fps25, primarySource: "ltc-in");
        // Slot numbers count up in order of creation, so the second slot is number 2.
        Assert.Equal(2, chase.SlotNumber);
        manager.ApplyExternalTimecode(chase, new Tc(1, 2, 3, 4), FrameRate.Fps29_97DropFrame);
        Assert.Equal(SlotState.Following, chase.State);
        // A following slot takes on the external frame rate, replacing the 25 fps it was created
        // with.
        Assert.Equal(FrameRate.Fps29_97DropFrame, chase.FrameRate);
        manager.AdvancePlayingSlots();
        // A following slot does not move on its own when the manager advances.
        Assert.Equal(new Tc(1, 2, 3, 4), chase.CurrentTimecode);
    }

    [Fact]
    public async Task A_slot_with_its_frame_rate_round_trips_through_the_show_database()
    {
        var dir = Directory.CreateTempSubdirectory("telrelia-tc-").FullName;
        try
        {
            // Declared with using inside the try, the repository is disposed at the end of that
            // block, before finally deletes the directory that holds its database.
            using var repo = new LiteDbRepository<TimecodeSlot>(new ShowDataDirectory(dir));
            var slot = new TimecodeSlot { Name = "Film", FrameRate = FrameRate.Fps29_97DropFrame, CurrentTimecode = new Tc(1, 2, 3, 4) };
            await repo.SaveAsync(slot);

            var loaded = await repo.GetAsync(slot.Id);
            Assert.NotNull(loaded);
            Assert.Equal(FrameRate.Fps29_97DropFrame, loaded.FrameRate);
            Assert.Equal(new Tc(1, 2, 3, 4), loaded.CurrentTimecode);
            // ExistsAsync and DeleteAsync find the slot by the same Id it was saved under.
            Assert.True(await repo.ExistsAsync(slot.Id));
            await repo.DeleteAsync(slot.Id);
            Assert.Empty(await repo.GetAllAsync());
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
