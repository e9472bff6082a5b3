using TelreLia.Core.Endpoints;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Pure health text for <see cref="WebRtcAudioIngestEndpoint"/>.
///
/// <c>Describe</c> reports both the capture's own level and the level of the
/// slice actually published, so an operator can tell *"the device is silent"*
/// apart from *"the track is silent"*, which is what a wrong ingest
/// `StartChannel` / binding slice produces. Nothing here starts, stops,
/// or writes anything on the device.
/// </summary>
public static class WebRtcAudioIngestHealth
{
    /// <summary>
    /// Linear level (0..1) under which a signal counts as silence
    /// (0.0005 ≈ -66 dBFS).
    /// </summary>
    public const float SilenceThreshold = 0.0005f;

    /// <summary>Human label for the captured channel span: "3" for mono, "8-12" for a multi-channel slice.</summary>
    public static string SliceLabel(int startChannel, int width)
        => Math.Max(1, width) > 1 ? $"{startChannel}-{startChannel + Math.Max(1, width) - 1}" : $"{startChannel}";

    /// <summary>
    /// Describe a running ingest. <paramref name="capturePeak"/> is the device
    /// level; <paramref name="slicePeak"/> is the level of the channels
    /// actually picked off it. When the capture is live but the slice
    /// is silent the endpoint is Degraded with an explicit wrong-slice diagnosis;
    /// when both are dark it says the source is silent.
    /// </summary>
    public static EndpointHealth Describe(string captureName, int startChannel, int width,
                                          string roomName, float capturePeak, float slicePeak)
    {
        // A width of zero or less is reported as a single track, matching SliceLabel.
        int w = Math.Max(1, width);
        string slice = SliceLabel(startChannel, w);
        string publishing = $"Publishing {captureName} ch {slice} → {w} track{(w == 1 ? "" : "s")} in {roomName}";

        EndpointHealth h;
        // The slice is checked first, so a live slice is Healthy whatever the overall capture peak
        // reads.
        if (slicePeak >= SilenceThreshold)
        {
            h = EndpointHealth.Healthy($"{publishing} (slice peak {slicePeak:0.###})");
        }
        else if (capturePeak >= SilenceThreshold)
        {
            h = EndpointHealth.Degraded(
                $"{publishing}. Capture has level (peak {capturePeak:0.###}) but ch {slice} is silent — " +
                "check the start channel.");
        }
        else
        {
            h = EndpointHealth.Degraded(
                publishing + ". Source peak 0 — nothing is arriving at this capture.");
        }

        // Metrics are rounded to 4 decimals. For example, 0.00049 becomes 0.0005, so a value just
        // under the threshold can display equal to it.
        h.Metrics["capturePeak"] = MathF.Round(capturePeak, 4);
        h.Metrics["slicePeak"] = MathF.Round(slicePeak, 4);
        return h;
    }
}
