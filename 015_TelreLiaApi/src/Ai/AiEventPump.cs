using Microsoft.Extensions.Logging;
using TelreLia.Core.Ai;
using TelreLia.Core.Events;

namespace TelreLia.Api.Ai;

/// <summary>
/// Hands AI events to an async handler one at a time, in order, off the publishing thread, so a
/// slow consumer never blocks the AI event bus. When the bounded queue is full an event is
/// dropped and logged.
/// </summary>
public sealed class AiEventPump(Func<AiEvent, Task> handler, int capacity = 256, ILogger<AiEventPump>? logger = null)
    : EventPump<AiEvent>(handler, capacity, logger, e => $"{e.EventId} of {e.EndpointId}");
