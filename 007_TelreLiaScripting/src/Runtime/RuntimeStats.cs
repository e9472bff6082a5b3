/*
 * Groups runtime queue, timing, fault and connection counts into one immutable record that
 * compares by value.
 */
using System;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// The last four counts default to zero when a caller omits them.
/// </summary>
public sealed record RuntimeStats(
    int QueueDepth,
    int QueueHighWaterMark,
    long TotalItemsProcessed,
    long QueueOverflows,
    long WatchdogAborts,
    long Faults,
    TimeSpan MaxItemDuration,
    TimeSpan AverageItemDuration,
    int ActiveTimers,
    int OpenSockets,
    int OpenListeners = 0,
    int ActiveHttpRequests = 0,
    long ReceiveBytesDropped = 0,
    long EmitsDropped = 0);
