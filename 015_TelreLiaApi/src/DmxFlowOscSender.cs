using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Dmx.Flow;
using TelreLia.Io.Network;

namespace TelreLia.Api;

/// <summary>
/// Sends the OSC messages of DMX flow SendOsc nodes as UDP datagrams. A failed send is logged
/// and never thrown into flow evaluation.
/// </summary>
public sealed class DmxFlowOscSender : IDmxFlowOscSender
{
    private readonly ILogger<DmxFlowOscSender> _logger;

    public DmxFlowOscSender(ILogger<DmxFlowOscSender> logger)
    {
        _logger = logger;
    }

    /// <summary>Sends one OSC message with <paramref name="args"/> to <paramref name="host"/>:<paramref name="port"/>.</summary>
    public async Task SendAsync(string host, int port, string address, object?[] args, CancellationToken ct = default)
    {
        try
        {
            var message = OscMessage.Create(address, args.Select(a => a ?? string.Empty).ToArray());
            using var udp = new UdpClient();
            await udp.SendAsync(message.ToBytes(), host, port, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Flow OSC send of {Address} to {Host}:{Port} failed", address, host, port);
        }
    }
}
