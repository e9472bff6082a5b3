/*
 * Binds the interactive capture endpoint to OMT output by passing the base class a provider type
 * and a sender factory that builds an OmtVideoSender.
 */
using TelreLia.Io.Media.Capture;
using TelreLia.Io.Media.Senders;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media;

/// <summary>
/// Publishes an interactive surface over OMT.
/// </summary>
public sealed class InteractiveOmtOutEndpoint : InteractiveMediaOutEndpoint
{
    /// <summary>
    /// The lambda captures the constructor arguments and is invoked by the base class only when it
    /// opens, and again on each later open. The sender's size and rate match the output size and
    /// frame rate used for capture.
    /// </summary>
    public InteractiveOmtOutEndpoint(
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
        OmtBinaryProvider omt,
        ILogger logger)
        : base(name, "interactive-omt-out", systemId, surfaceId, sourceName, browserWidth, browserHeight, outputWidth, outputHeight, frameRate, httpPort,
            enableDiagnostics,
            resolver, chromium,
            () => new OmtVideoSender(omt, string.IsNullOrWhiteSpace(sourceName) ? name : sourceName, outputWidth, outputHeight, frameRate, logger),
            logger)
    {
    }
}
