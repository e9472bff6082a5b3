using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using TelreLia.Core.Ai;

namespace TelreLia.Api.Ai;

/// <summary>
/// Hands AI events to an async handler one at a time, in order, off the publishing thread, so a
/// slow consumer never blocks the AI event bus. When the bounded queue is full an event is
/// dropped and logged.
/// </summary>
public sealed class AiEventPump
{
    private readonly Func<AiEvent, Task> _handler;
    private readonly ILogger? _logger;
    private readonly Channel<AiEvent> _channel;
    private readonly Task _loop;

    public AiEventPump(Func<AiEvent, Task> handler, int capacity = 256, ILogger<AiEventPump>? logger = null)
    {
        _handler = handler;
        _logger = logger;
        _channel = Channel.CreateBounded<AiEvent>(new BoundedChannelOptions(Math.Max(1, capacity)) { SingleReader = true });
        _loop = Task.Run(RunAsync);
    }

    /// <summary>Queues an event; false when the queue is full or the pump is stopping.</summary>
    public bool TryEnqueue(AiEvent e)
    {
        if (_channel.Writer.TryWrite(e)) return true;
        _logger?.LogWarning("AI event queue full or stopped; dropped {EventId} of {EndpointId}", e.EventId, e.EndpointId);
        return false;
    }

    /// <summary>Stops taking events and completes once every queued event was handled.</summary>
    public Task StopAndDrainAsync()
    {
        _channel.Writer.TryComplete();
        return _loop;
    }

    private async Task RunAsync()
    {
        await foreach (var e in _channel.Reader.ReadAllAsync())
        {
            try
            {
                await _handler(e);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "AI event handler failed for {EventId}", e.EventId);
            }
        }
    }
}
