namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Lifecycle of a <see cref="LuaInstanceRuntime"/>, stored as an int so it can be swapped with
/// <see cref="Interlocked"/>. The order matters: every phase from
/// <see cref="ShutdownRequested"/> on counts as stopping or dead.
/// </summary>
internal enum LifecyclePhase
{
    /// <summary>Constructed; StartAsync has not been called.</summary>
    Created = 0,

    /// <summary>StartAsync is booting the instance.</summary>
    Starting,

    /// <summary>Booted; work items are accepted.</summary>
    Running,

    /// <summary>StopAsync has begun; only items allowed while stopping still run.</summary>
    ShutdownRequested,

    /// <summary>StopAsync has finished and the loop has ended.</summary>
    Stopped,

    /// <summary>A fault tore the instance down; every item is rejected.</summary>
    Faulted,
}
