/*
 * Binds the interactive capture endpoint to NDI output by passing the base class a provider type
 * and a sender factory that builds an NdiVideoSender.
 */
using TelreLia.Io.Media.Capture;
using TelreLia.Io.Media.Senders;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media;

/// <summary>
/// Publishes an interactive surface over NDI®.
/// </summary>
public sealed class InteractiveNdiOutEndpoint : InteractiveMediaOutEndpoint
{
    /// <summary>
    /// The lambda captures the constructor arguments and is invoked by the base class only when it
    /// opens, and again on each later open. The sender's size and rate match the output size and
    /// frame rate used for capture.
    /// </summary>
    public InteractiveNdiOutEndpoint(
        string name,
        string systemId,
        string surfaceId,
        string sourceName,
        int browserWidth,
        int browserHeight,
        int outputWidth,
        int outputHeight,
        int frameRate,
        int httpPort,
        bool enableDiagnostics,
        IInteractiveCaptureTargetResolver resolver,
        ChromiumBinaryProvider chromium,
        NdiBinaryProvider ndi,
        ILogger logger)
        : base(name, "interactive-ndi-out", systemId, surfaceId, sourceName, browserWidth, browserHeight, outputWidth, outputHeight, frameRate, httpPort,
            enableDiagnostics,
            resolver, chromium,
            () => new NdiVideoSender(ndi, string.IsNullOrWhiteSpace(sourceName) ? name : sourceName, outputWidth, outputHeight, frameRate, logger),
            logger)
    {
    }
}
