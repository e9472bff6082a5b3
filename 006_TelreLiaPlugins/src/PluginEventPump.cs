using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace TelreLia.Plugins;

/// <summary>
/// Hands plugin events to an async handler one at a time, in order, off the emitting thread.
/// The queue is bounded: when it is full an event is dropped and logged rather than blocking the
/// plugin that emitted it.
/// </summary>
public sealed class PluginEventPump
{
    private readonly Func<PluginEventArgs, Task> _handler;
    private readonly ILogger? _logger;
    private readonly Channel<PluginEventArgs> _channel;
    private readonly Task _loop;

    public PluginEventPump(Func<PluginEventArgs, Task> handler, int capacity = 256, ILogger<PluginEventPump>? logger = null)
    {
        _handler = handler;
        _logger = logger;
        _channel = Channel.CreateBounded<PluginEventArgs>(new BoundedChannelOptions(Math.Max(1, capacity))
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
        });
        _loop = Task.Run(RunAsync);
    }

    /// <summary>Queues an event; false when the queue is full or the pump is stopping.</summary>
    public bool TryEnqueue(PluginEventArgs e)
    {
        if (_channel.Writer.TryWrite(e))
        {
            return true;
        }
        _logger?.LogWarning("Plugin event queue full or stopped; dropped {Kind}", e.Kind);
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
                _logger?.LogWarning(ex, "Plugin event handler failed for {Kind}", e.Kind);
            }
        }
    }
}
