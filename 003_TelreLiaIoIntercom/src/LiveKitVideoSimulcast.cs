using LiveKit.Rtc;

namespace TelreLia.Io.Intercom;

/// <summary>Publish options for video tracks, with simulcast enabled.</summary>
internal static class LiveKitVideoSimulcast
{
    public static TrackPublishOptions Options(int width, int height, int fps = 30) => new()
    {
        Simulcast = true,
        // Ceiling for the top layer; LiveKit derives lower layers below it.
        VideoEncoding = new VideoEncodingOptions
        {
            MaxBitrate = BitrateBps(width, height, fps),
            MaxFramerate = (uint)Math.Clamp(fps, 1, 60),
        },
    };

    public static uint BitrateBps(int width, int height, int fps)
    {
        var pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        // Scales 1.7 Mbps for 1280x720 at 30fps by pixel count and frame rate: 1920x1080 at 30
        // gives about 3.83 Mbps, and at 60 about 7.65 Mbps, which clamps to 4.5 Mbps.
        var bps = 1_700_000d * pixels / (1280d * 720d) * (Math.Clamp(fps, 1, 60) / 30d);
        // The 400 kbps floor keeps tiny or zero sizes from getting an unusable bitrate.
        return (uint)Math.Clamp(bps, 400_000d, 4_500_000d);
    }
}
