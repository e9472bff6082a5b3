namespace TelreLia.Tests.Timecode;

using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;
using TelreLia.Io.Timecode;

[Collection(nameof(LtcSoundDeviceCollection))]
public class LtcEndpointLoopbackTests
{
    [Fact]
    public async Task LtcOutput_IsReadBackByLtcInputThroughTheDevice()
    {
        var start = new Timecode(10, 20, 30, 0);
        var slot = new TimecodeSlot { FrameRate = FrameRate.Fps25 };
        var received = new List<TimecodeEventArgs>();
        var fiveFrames = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var input = new LtcInputEndpoint();
        await using var output = new LtcOutputEndpoint();
        input.TimecodeReceived += (_, e) =>
        {
            lock (received)
            {
                received.Add(e);
                if (received.Count == 5) fiveFrames.TrySetResult();
            }
        };
        await input.OpenAsync();
        await output.OpenAsync();
        Assert.True(input.IsOpen && output.IsOpen);

        // Each frame is sent as a slot output would be, a little more than a frame apart, so every
        // frame plays whole with a short silence after it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        for (int i = 0; i < 200 && !fiveFrames.Task.IsCompleted; i++)
        {
            await output.ReceiveTimecodeAsync(start.AddFrames(i, FrameRate.Fps25), FrameRate.Fps25, slot, cts.Token);
            await Task.Delay(45, cts.Token);
        }
        await fiveFrames.Task.WaitAsync(cts.Token);

        lock (received)
        {
            var frames = received.Select(e => e.Timecode.ToFrameNumber(FrameRate.Fps25) - start.ToFrameNumber(FrameRate.Fps25)).ToList();
            Assert.All(frames, f => Assert.InRange(f, 0, 199));
            Assert.Equal(frames.Order().Distinct(), frames);
            Assert.All(received, e => Assert.Equal(FrameRate.Fps25, e.FrameRate));
        }
    }
}
