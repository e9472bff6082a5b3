/*
 * Starts an InternalTimecodeEndpoint on a TimecodeSlotManager with two 25 fps slots, starts one
 * slot, and records that slot's timecodes from TimecodeUpdated until eleven arrive: the start
 * update plus ten frames. It then stops the endpoint and checks that the frames counted up from
 * zero one at a time, took at least ten frame periods, and left the unstarted slot at zero.
 */
namespace TelreLia.Tests.Timecode;

using System.Diagnostics;
using TelreLia.Core.Timecode;
using TelreLia.Io.Timecode;

public class InternalTimecodeEndpointTests
{
    [Fact]
    public async Task PlayingSlot_AdvancesFrameByFrameAtItsRate()
    {
        var manager = new TimecodeSlotManager();
        var playing = manager.CreateSlot("Show", FrameRate.Fps25);
        var stopped = manager.CreateSlot("Spare", FrameRate.Fps25);
        var ticks = new List<Timecode>();
        // Continuations run asynchronously so the awaiting test doesn't resume inside the event
        // handler while it holds the lock.
        var tenFrames = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.TimecodeUpdated += (_, slot) =>
        {
            if (slot != playing) return;
            // Updates may arrive on a thread other than the test's, so the list is locked on both
            // sides.
            lock (ticks)
            {
                ticks.Add(slot.CurrentTimecode);
                if (ticks.Count == 11) tenFrames.TrySetResult();
            }
        };
        await using var endpoint = new InternalTimecodeEndpoint(manager);

        await endpoint.StartAsync(CancellationToken.None);
        var clock = Stopwatch.StartNew();
        // StartSlot raises one update at 00:00:00:00; each tick after it is one frame.
        manager.StartSlot(playing.Id);
        // Fails with a timeout after five seconds instead of hanging if ticks stop.
        await tenFrames.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var elapsed = clock.Elapsed;
        await endpoint.StopAsync(CancellationToken.None);

        lock (ticks)
        {
            Assert.Equal(Enumerable.Range(0, 11).Select(i => Timecode.FromFrameNumber(i, FrameRate.Fps25)), ticks.Take(11));
        }
        // Ten frames at 25 fps cannot come sooner than 400 ms.
        Assert.True(elapsed >= TimeSpan.FromMilliseconds(390), $"ten frames took {elapsed.TotalMilliseconds} ms");
        Assert.Equal(Timecode.Zero, stopped.CurrentTimecode);
        Assert.False(endpoint.IsOpen);
    }
}
