using System;
using System.Collections.Generic;

namespace TelreLia.Core.Ai;

/// <summary>
/// In-process pub/sub for AI trigger events. Producers publish from any thread; handlers run
/// synchronously on the publisher's thread, so heavy consumers must hop to their own thread.
/// There is no buffering or replay — a late subscriber sees only future events.
/// </summary>
public sealed class AiEventBus : IAiEventBus
{
    public event EventHandler<AiEvent>? EventReceived;

    public void Publish(string endpointId, string eventId, Dictionary<string, object?> payload)
    {
        // The delegate is read once, so removing a handler concurrently cannot cause a null call.
        // A throwing handler reaches the publisher and skips the handlers after it.
        EventReceived?.Invoke(this, new AiEvent(endpointId, eventId, payload, DateTime.UtcNow));
    }
}
