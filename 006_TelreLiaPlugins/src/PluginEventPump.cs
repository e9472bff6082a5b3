using Microsoft.Extensions.Logging;
using TelreLia.Core.Events;

namespace TelreLia.Plugins;

/// <summary>
/// Hands plugin events to an async handler one at a time, in order, off the emitting thread.
/// The queue is bounded: when it is full an event is dropped and logged rather than blocking the
/// plugin that emitted it.
/// </summary>
public sealed class PluginEventPump(Func<PluginEventArgs, Task> handler, int capacity = 256, ILogger<PluginEventPump>? logger = null)
    : EventPump<PluginEventArgs>(handler, capacity, logger, e => e.Kind);
