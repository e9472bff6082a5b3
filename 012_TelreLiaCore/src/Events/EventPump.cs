using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace TelreLia.Core.Events;

/// <summary>
/// Hands events to an async handler one at a time, in order, off the raising thread. The queue is
/// bounded: when it is full an event is dropped and logged rather than blocking whoever raised it.
/// </summary>
public class EventPump<T>
{
    private readonly Func<T, Task> _handler;
    private readonly Func<T, string> _describe;
    private readonly ILogger? _logger;
    private readonly Channel<T> _channel;
    private readonly Task _loop;

    /// <param name="describe">Names an event in the log lines of a dropped or failed event.</param>
    public EventPump(Func<T, Task> handler, int capacity, ILogger? logger, Func<T, string> describe)
    {
        _handler = handler;
        _describe = describe;
        _logger = logger;
        _channel = Channel.CreateBounded<T>(new BoundedChannelOptions(Math.Max(1, capacity))
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
        });
        _loop = Task.Run(RunAsync);
    }

    /// <summary>Queues an event; false when the queue is full or the pump is stopping.</summary>
    public bool TryEnqueue(T e)
    {
        if (_channel.Writer.TryWrite(e))
        {
            return true;
        }
        _logger?.LogWarning("Event queue full or stopped; dropped {Event}", _describe(e));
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
                _logger?.LogWarning(ex, "Event handler failed for {Event}", _describe(e));
            }
        }
    }
}
