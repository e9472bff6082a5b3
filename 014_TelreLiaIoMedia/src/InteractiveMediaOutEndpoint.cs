/*
 * Runs one browser capture of an interactive display surface and passes each captured frame to a
 * video sender, reporting progress through endpoint health. OpenAsync resolves the target, chooses
 * and checks the surface, and builds the loopback URL. It then opens a sender from the factory and
 * starts the capture service, whose FrameCaptured and Faulted events drive OnFrame and
 * OnCaptureFaulted. CloseAsync detaches those handlers and disposes the capture and then the
 * sender. The capture and sender are created on each open and are null while the endpoint is
 * closed.
 */
using TelreLia.Core.Endpoints;
using TelreLia.Io.Media.Capture;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media;

/// <summary>
/// Browser-captured interactive surface published as OMT or NDI video.
/// </summary>
public abstract class InteractiveMediaOutEndpoint : EndpointBase, IMediaEndpoint
{
    private readonly IInteractiveCaptureTargetResolver _resolver;
    private readonly ChromiumBinaryProvider _chromium;
    /// <summary>
    /// Called once per successful resolve in OpenAsync, so every open gets a new sender.
    /// </summary>
    private readonly Func<IVideoFrameSender> _senderFactory;
    private readonly ILogger _logger;
    private readonly int _httpPort;
    private readonly string _systemId;
    private readonly string _surfaceId;
    private readonly int _browserWidth;
    private readonly int _browserHeight;
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly int _frameRate;
    private readonly string _sourceName;
    private readonly bool _enableDiagnostics;
    private InteractiveDisplayCaptureService? _capture;
    private IVideoFrameSender? _sender;
    /// <summary>
    /// Incremented by OnFrame and read by CheckHealthAsync. It is not reset on close, so the count
    /// carries across reopens.
    /// </summary>
    private int _framesSent;

    protected InteractiveMediaOutEndpoint(
        string name,
        string providerType,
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
        Func<IVideoFrameSender> senderFactory,
        ILogger logger)
        : base(name)
    {
        ProviderTypeValue = providerType;
        _systemId = systemId;
        _surfaceId = surfaceId;
        // A blank source name falls back to the endpoint name. The derived constructors apply the
        // same fallback when they name their sender, so that name matches SourceName.
        _sourceName = string.IsNullOrWhiteSpace(sourceName) ? name : sourceName;
        _browserWidth = browserWidth;
        _browserHeight = browserHeight;
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;
        _frameRate = frameRate;
        _httpPort = httpPort;
        _enableDiagnostics = enableDiagnostics;
        _resolver = resolver;
        _chromium = chromium;
        _senderFactory = senderFactory;
        _logger = logger;

        // Records the settings for inspection. The HTTP port is not included.
        Config = new Dictionary<string, object>
        {
            ["systemId"] = _systemId,
            ["surfaceId"] = _surfaceId,
            ["sourceName"] = _sourceName,
            ["browserWidth"] = _browserWidth,
            ["browserHeight"] = _browserHeight,
            ["outputWidth"] = _outputWidth,
            ["outputHeight"] = _outputHeight,
            ["frameRate"] = _frameRate,
            ["diagnostics"] = _enableDiagnostics
        };
    }

    private string ProviderTypeValue { get; }
    public override string ProviderType => ProviderTypeValue;
    public override EndpointKind Kind => EndpointKind.MediaOut;
    public override EndpointDirection Direction => EndpointDirection.Source;

    public string SourceName => _sourceName;
    public int Width => _outputWidth;
    public int Height => _outputHeight;
    public int FrameRate => _frameRate;

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen)
            return;

        SetHealth(new EndpointHealth { State = EndpointHealthState.Starting, Message = "Starting browser capture…" });

        var target = await _resolver.ResolveAsync(_systemId, ct).ConfigureAwait(false);
        if (target is null)
        {
            SetHealth(EndpointHealth.Degraded($"Interactive '{_systemId}' not found"));
            throw new InvalidOperationException($"Interactive '{_systemId}' not found");
        }

        // The surface is the configured one if it is non-blank, otherwise the first surface the
        // target declares, otherwise "main".
        var surfaceId = !string.IsNullOrWhiteSpace(_surfaceId)
            ? _surfaceId
            : target.DisplaySurfaceIds.FirstOrDefault() ?? "main";

        // The check is case-insensitive and is skipped when the target declares no surfaces. The
        // URL keeps the casing that was configured.
        if (target.DisplaySurfaceIds.Count > 0 &&
            !target.DisplaySurfaceIds.Contains(surfaceId, StringComparer.OrdinalIgnoreCase))
        {
            SetHealth(EndpointHealth.Degraded($"Display surface '{surfaceId}' not declared on interactive '{_systemId}'"));
            throw new InvalidOperationException($"Display surface '{surfaceId}' not declared on interactive '{_systemId}'");
        }

        var url = InteractiveCaptureUrlBuilder.Build(
            _httpPort,
            target.SystemId,
            surfaceId,
            target.AccessKey,
            target.KeyRequired);

        // The sender is opened before capture starts, so frames arriving from the first capture
        // already have an open destination.
        _sender = _senderFactory();
        try
        {
            await _sender.OpenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the sender exists at this point, so only the sender is disposed.
            await DisposeSenderAsync().ConfigureAwait(false);
            SetHealth(EndpointHealth.Failed(ex.Message));
            throw;
        }

        _capture = new InteractiveDisplayCaptureService(_chromium, _logger, _enableDiagnostics);
        _capture.FrameCaptured += OnFrame;
        _capture.Faulted += OnCaptureFaulted;

        try
        {
            await _capture.StartAsync(
                    url,
                    _browserWidth,
                    _browserHeight,
                    _outputWidth,
                    _outputHeight,
                    _frameRate,
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // CloseAsync tears down both the capture and the sender and sets health to Offline.
            // The Failed state set next replaces that, so Failed is what callers see.
            await CloseAsync(ct).ConfigureAwait(false);
            SetHealth(EndpointHealth.Failed(ex.Message));
            throw;
        }

        IsOpen = true;
        SetHealth(EndpointHealth.Healthy($"Publishing {_sourceName} via {_sender.ProtocolName} ({_outputWidth}x{_outputHeight}@{_frameRate})"));
    }

    public override async Task CloseAsync(CancellationToken ct = default)
    {
        // Handlers are detached before disposal so that the capture service's events no longer
        // call into this endpoint. The null checks mean a repeated close only resets IsOpen and
        // health.
        if (_capture is not null)
        {
            _capture.FrameCaptured -= OnFrame;
            _capture.Faulted -= OnCaptureFaulted;
            await _capture.DisposeAsync().ConfigureAwait(false);
            _capture = null;
        }

        await DisposeSenderAsync().ConfigureAwait(false);
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
    }

    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // When closed, the stored health is returned unchanged; this may be Offline or a Failed
        // state left by OpenAsync.
        if (!IsOpen)
            return Task.FromResult(Health);

        if (_capture is null || !_capture.IsRunning)
        {
            SetHealth(EndpointHealth.Degraded(_capture?.LastError ?? "Browser capture not running"));
            return Task.FromResult(Health);
        }

        // The endpoint reports Starting until either counter moves, so a capture that is running
        // but has produced no output is not reported as Healthy.
        if (_framesSent == 0 && _capture.FramesCaptured == 0)
        {
            SetHealth(new EndpointHealth { State = EndpointHealthState.Starting, Message = "Waiting for first frame…" });
            return Task.FromResult(Health);
        }

        SetHealth(EndpointHealth.Healthy($"Sending {_framesSent} frames via {_sender?.ProtocolName ?? "?"}"));
        return Task.FromResult(Health);
    }

    private void OnFrame(CapturedFrame frame)
    {
        try
        {
            _sender?.SendFrame(frame);
            _framesSent++;
            // Health is refreshed on frame 1 and then on every 300th frame (300, 600, …) rather
            // than on every frame.
            if (_framesSent == 1 || _framesSent % 300 == 0)
            {
                SetHealth(EndpointHealth.Healthy(
                    $"Sending {_framesSent} frames via {_sender?.ProtocolName ?? "?"}"));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Frame send failed on {Provider}", ProviderType);
            SetHealth(EndpointHealth.Degraded("Send failed: " + ex.Message));
        }
    }

    private void OnCaptureFaulted(string message)
    {
        _logger.LogWarning("Interactive capture faulted: {Message}", message);
        SetHealth(EndpointHealth.Degraded(message));
    }

    private async Task DisposeSenderAsync()
    {
        if (_sender is not null)
        {
            await _sender.DisposeAsync().ConfigureAwait(false);
            _sender = null;
        }
    }
}
