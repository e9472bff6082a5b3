// Stand-in for the LiveKit .NET SDK (LiveKit.Rtc.Internal), which is not served; see Wire.cs for the transport.

using System.Collections.Concurrent;

namespace LiveKit.Rtc.Internal;

/// <summary>Identifies an SDK object (publication, track) in requests to the native layer.</summary>
public sealed class FfiHandle
{
    private static readonly ConcurrentDictionary<ulong, WeakReference<object>> Targets = new();
    private static long _next;

    private FfiHandle(ulong handleId)
    {
        HandleId = handleId;
    }

    /// <summary>The handle's id; zero for no object.</summary>
    public ulong HandleId { get; }

    /// <summary>True when the handle refers to no object.</summary>
    public bool IsInvalid => HandleId == 0;

    /// <summary>Creates a handle for an object so requests can name it.</summary>
    internal static FfiHandle For(object target)
    {
        var id = (ulong)Interlocked.Increment(ref _next);
        Targets[id] = new WeakReference<object>(target);
        return new FfiHandle(id);
    }

    /// <summary>The object a handle id names, when it is still alive.</summary>
    internal static object? Resolve(ulong handleId)
        => Targets.TryGetValue(handleId, out var weak) && weak.TryGetTarget(out var target) ? target : null;
}
