namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Tunables for the network-resource hard limits and the console DoS guards.
/// Per-script overrides come
/// from the manifest's <c>limits</c> block at admission. C# defaults
/// are also the fallback when host configuration omits a limit key.
/// </summary>
public sealed record LuaRuntimeOptions
{
    /// <summary>
    /// One shared instance; properties are init-only, so overrides come from a with-expression
    /// copy.
    /// </summary>
    public static LuaRuntimeOptions Default { get; } = new();

    /// <summary>Work-queue entries (memory bound).</summary>
    public int QueueCapacity { get; init; } = 1024;

    /// <summary>Whole-handler work timeout (watchdog).</summary>
    public TimeSpan HandlerDeadline { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Connect wait budget; expiry raises a connect-failed event.</summary>
    public TimeSpan ConnectDeadline { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Idle window before a WebSocket PING is sent.</summary>
    public TimeSpan HeartbeatDeadline { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Instructions between auto-yields (cooperative pacing).</summary>
    public long AutoYieldInstructionBudget { get; init; } = 10_000;

    /// <summary>Simultaneous open TCP/WebSocket sockets.</summary>
    public int MaxOpenSockets { get; init; } = 32;

    public int MaxListeners { get; init; } = 4;

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, one MiB per script.
    /// </summary>
    public int MaxBufferedReceiveBytes { get; init; } = 1 << 20;

    /// <summary>
    /// Same 1 MiB bound as receive, applied to outgoing bytes.
    /// </summary>
    public int MaxPendingSendBytes { get; init; } = 1 << 20;

    /// <summary>
    /// Plain milliseconds, unlike the TimeSpan-typed deadlines above.
    /// </summary>
    public int MinTimerIntervalMs { get; init; } = 10;

    public int MaxActiveTimers { get; init; } = 64;

    public int MaxConcurrentHttpRequests { get; init; } = 4;

    public double EmitSustainedPerSecond { get; init; } = 50;

    /// <summary>
    /// 200 equals four seconds of output at the sustained rate of 50 per second.
    /// </summary>
    public int EmitBurst { get; init; } = 200;

    public TimeSpan EmitWarnInterval { get; init; } = TimeSpan.FromSeconds(5);

    public int MaxLogWritesPerSecond { get; init; } = 20;
}
