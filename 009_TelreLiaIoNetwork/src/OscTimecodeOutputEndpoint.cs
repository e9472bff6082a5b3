using TelreLia.Core.Endpoints;
using TelreLia.Core.Timecode;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace TelreLia.Io.Network;

/// <summary>
/// OSC output endpoint for broadcasting timecode updates to external show control systems.
/// </summary>
public class OscTimecodeOutputEndpoint : EndpointBase
{
    private readonly TimecodeSlotManager _slotManager;
    private readonly IPEndPoint _target;
    private readonly ILogger<OscTimecodeOutputEndpoint>? _logger;
    private readonly Action<OscMessage>? _testCapture;
    private UdpClient? _udp;

    /// <summary>
    /// Gets the endpoint kind (Background service).
    /// </summary>
    public override EndpointKind Kind => EndpointKind.Background;

    /// <summary>
    /// Gets the endpoint direction (egress only).
    /// </summary>
    public override EndpointDirection Direction => EndpointDirection.Egress;

    /// <summary>
    /// Gets the provider type identifier.
    /// </summary>
    public override string ProviderType => "osc-timecode-output";
    
    /// <summary>
    /// Creates a new OSC timecode output endpoint.
    /// </summary>
    /// <param name="slotManager">The timecode slot manager.</param>
    /// <param name="target">The target IP endpoint for OSC output.</param>
    /// <param name="logger">Optional logger.</param>
    /// <param name="testCapture">Optional synchronous sender for loopback tests.</param>
    public OscTimecodeOutputEndpoint(TimecodeSlotManager slotManager, IPEndPoint target, ILogger<OscTimecodeOutputEndpoint>? logger = null, Action<OscMessage>? testCapture = null)
        : base("OSC Timecode Output")
    {
        _slotManager = slotManager;
        _target = target;
        _logger = logger;
        _testCapture = testCapture;
    }
    
    /// <summary>
    /// Opens the endpoint and starts broadcasting timecode.
    /// </summary>
    public override Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen)
            return Task.CompletedTask;
        
        // The socket is created before the handler is subscribed, so the first update already has
        // a client to send on.
        _udp = new UdpClient { EnableBroadcast = true };
        
        // Subscribe to timecode updates
        _slotManager.TimecodeUpdated += OnTimecodeUpdated;
        
        IsOpen = true;
        SetHealth(EndpointHealth.Healthy($"Broadcasting OSC timecode to {_target}"));
        
        _logger?.LogInformation("OSC timecode output started — broadcasting to {Target}", _target);
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Closes the endpoint and stops broadcasting.
    /// </summary>
    public override Task CloseAsync(CancellationToken ct = default)
    {
        // Unsubscribing first stops new sends before the socket is closed; a handler already
        // running sees _udp as null or gets an exception, which is logged.
        _slotManager.TimecodeUpdated -= OnTimecodeUpdated;
        
        _udp?.Close();
        _udp = null;
        
        IsOpen = false;
        SetHealth(EndpointHealth.Offline());
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Handles timecode updates from the slot manager.
    /// </summary>
    private void OnTimecodeUpdated(object? sender, TimecodeSlot slot)
    {
        // This runs on the slot manager's event thread; any exception is caught and logged here so
        // a send failure never reaches the code that raised the event.
        try
        {
            // Create OSC message: /bpss/timecode/{slotId}/current
            // Arguments: hours, minutes, seconds, frames
            var message = OscMessage.Create(
                $"/bpss/timecode/{slot.Id}/current",
                slot.CurrentTimecode.Hours,
                slot.CurrentTimecode.Minutes,
                slot.CurrentTimecode.Seconds,
                slot.CurrentTimecode.Frames
            );
            // The capture runs even when the endpoint is not open, so tests can see messages
            // without a socket.
            _testCapture?.Invoke(message);
            
            if (_udp != null)
            {
                var bytes = message.ToBytes();
                // Each update is one datagram, sent with no acknowledgement; if it is lost, the
                // next update takes its place.
                _udp.Send(bytes, bytes.Length, _target);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to send OSC timecode for slot {SlotId}", slot.Id);
        }
    }
    
    /// <summary>
    /// Disposes the endpoint asynchronously.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        // CloseAsync already sets _udp to null, so the Dispose call after it does nothing.
        await CloseAsync();
        _udp?.Dispose();
    }
}
