using System;
using System.Collections.Generic;

namespace TelreLia.Core.Ai;

/// <summary>
/// One trigger raised by an AI detection pipeline: which endpoint raised it, its event id, the
/// payload and when it was published.
/// </summary>
public sealed record AiEvent(
    string EndpointId,
    string EventId,
    Dictionary<string, object?> Payload,
    DateTime Timestamp);
