using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Dmx;

/// <summary>
/// Monitors DMX input health and triggers failover when signals are lost.
/// </summary>
public class DmxHealthMonitor : IDisposable
{
    /// <summary>
    /// Null logger is allowed; every log call goes through ?. so a monitor built without one runs
    /// silently.
    /// </summary>
    private readonly ILogger<DmxHealthMonitor>? _logger;
    private readonly System.Threading.Timer _checkTimer;
    private readonly ConcurrentDictionary<string, InputHealthState> _inputStates = new();
    private bool _disposed;

    /// <summary>
    /// Event raised when an input loses signal.
    /// </summary>
    public event EventHandler<InputHealthEventArgs>? SignalLost;

    /// <summary>
    /// Event raised when an input regains signal.
    /// </summary>
    public event EventHandler<InputHealthEventArgs>? SignalRestored;

    /// <summary>
    /// Event raised for any health state change.
    /// </summary>
    public event EventHandler<InputHealthEventArgs>? HealthChanged;

    /// <summary>
    /// Create a new DMX health monitor.
    /// </summary>
    /// <param name="checkIntervalMs">How often to check input health</param>
    /// <param name="logger">Optional logger</param>
    public DmxHealthMonitor(int checkIntervalMs = 100, ILogger<DmxHealthMonitor>? logger = null)
    {
        _logger = logger;
        // The timer starts at construction and first fires after one interval, so inputs
        // registered right after construction are already checked on that tick. Its callback runs
        // on a thread-pool thread, so SignalLost and HealthChanged handlers run off the caller's
        // thread.
        _checkTimer = new System.Threading.Timer(CheckHealth, null, checkIntervalMs, checkIntervalMs);
    }

    /// <summary>
    /// Register an input for health monitoring.
    /// </summary>
    public void RegisterInput(string inputName, int timeoutMs, string? backupInputName = null, string? failoverSceneName = null)
    {
        // A new input starts healthy with LastDataReceived set to now, so it gets one full timeout
        // of grace before SignalLost can fire for it.
        var state = new InputHealthState
        {
            InputName = inputName,
            TimeoutMs = timeoutMs,
            BackupInputName = backupInputName,
            FailoverSceneName = failoverSceneName,
            IsHealthy = true,
            LastDataReceived = DateTime.UtcNow
        };

        // Registering an existing name replaces its state outright, resetting PacketCount and
        // health and dropping any references callers hold to the old state object.
        _inputStates[inputName] = state;
        _logger?.LogDebug("Registered input for health monitoring: {Input}, timeout={TimeoutMs}ms", inputName, timeoutMs);
    }

    /// <summary>
    /// Unregister an input from health monitoring.
    /// </summary>
    public void UnregisterInput(string inputName)
    {
        // Removing an unknown name is a no-op; once removed, RecordDataReceived ignores that
        // input.
        _inputStates.TryRemove(inputName, out _);
    }

    /// <summary>
    /// Update the timeout for an input.
    /// </summary>
    public void UpdateTimeout(string inputName, int timeoutMs)
    {
        if (_inputStates.TryGetValue(inputName, out var state))
        {
            // Takes effect on the next timer tick; a healthy input already past the new, shorter
            // timeout goes unhealthy on that tick.
            state.TimeoutMs = timeoutMs;
        }
    }

    /// <summary>
    /// Record that data was received from an input.
    /// Call this whenever DMX data is received.
    /// </summary>
    public void RecordDataReceived(string inputName)
    {
        // Data for an input that was never registered is ignored, so call RegisterInput first or
        // no health is tracked.
        if (!_inputStates.TryGetValue(inputName, out var state))
            return;

        state.LastDataReceived = DateTime.UtcNow;
        // These updates are not synchronized with CheckHealth on the timer thread, so a restore
        // and a loss for the same input can race.
        state.PacketCount++;

        if (!state.IsHealthy)
        {
            // Transition to healthy
            state.IsHealthy = true;
            state.LastStateChange = DateTime.UtcNow;

            var args = new InputHealthEventArgs(inputName, true, state);
            // SignalRestored is raised before HealthChanged, mirroring the order on signal loss;
            // both run on the thread that reported the data.
            SignalRestored?.Invoke(this, args);
            HealthChanged?.Invoke(this, args);

            _logger?.LogInformation("Input signal restored: {Input}", inputName);
        }
    }

    /// <summary>
    /// Get the current health state of an input.
    /// </summary>
    public InputHealthState? GetState(string inputName)
    {
        return _inputStates.TryGetValue(inputName, out var state) ? state : null;
    }

    /// <summary>
    /// Get all monitored inputs and their states.
    /// </summary>
    public IEnumerable<InputHealthState> GetAllStates()
    {
        // Copied to a list so callers can enumerate while inputs are added or removed, though the
        // state objects themselves are live and still change.
        return _inputStates.Values.ToList();
    }

    /// <summary>
    /// Get inputs that are currently unhealthy.
    /// </summary>
    public IEnumerable<InputHealthState> GetUnhealthyInputs()
    {
        return _inputStates.Values.Where(s => !s.IsHealthy).ToList();
    }

    /// <summary>
    /// Check if an input is currently healthy.
    /// </summary>
    public bool IsHealthy(string inputName)
    {
        return _inputStates.TryGetValue(inputName, out var state) && state.IsHealthy;
    }

    private void CheckHealth(object? state)
    {
        var now = DateTime.UtcNow;

        foreach (var (name, inputState) in _inputStates)
        {
            // A loss is detected only on a tick, so it is reported up to one check interval late.
            // With a 100 ms interval and a 1000 ms timeout, SignalLost fires between 1000 and 1100
            // ms after the last packet.
            var elapsed = (now - inputState.LastDataReceived).TotalMilliseconds;

            // Only the healthy-to-unhealthy edge is reported here; once unhealthy, later ticks
            // stay quiet until RecordDataReceived restores it.
            if (inputState.IsHealthy && elapsed > inputState.TimeoutMs)
            {
                // Transition to unhealthy
                inputState.IsHealthy = false;
                inputState.LastStateChange = now;

                var args = new InputHealthEventArgs(inputState.InputName, false, inputState);
                // A handler that throws here is caught and logged inside the timer callback, and
                // the remaining inputs on that tick are still checked.
                try
                {
                    SignalLost?.Invoke(this, args);
                    HealthChanged?.Invoke(this, args);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Health event handler failed for input: {Input}", inputState.InputName);
                }

                _logger?.LogWarning("Input signal lost: {Input} (no data for {Ms:F0}ms)",
                    inputState.InputName, elapsed);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing the timer stops further checks; a callback already running can still finish
        // and raise events.
        _checkTimer.Dispose();
    }
}

/// <summary>
/// Health state for a DMX input.
/// </summary>
public class InputHealthState
{
    /// <summary>
    /// The name of the input being monitored.
    /// </summary>
    public required string InputName { get; init; }

    /// <summary>
    /// Timeout before marking the input as unhealthy (ms).
    /// </summary>
    public int TimeoutMs { get; set; }

    /// <summary>
    /// Optional name of backup input to switch to on failure.
    /// </summary>
    public string? BackupInputName { get; set; }

    /// <summary>
    /// Optional scene name to activate on failover.
    /// </summary>
    public string? FailoverSceneName { get; set; }

    /// <summary>
    /// Whether the input is currently healthy.
    /// </summary>
    public bool IsHealthy { get; set; }

    /// <summary>
    /// Time when data was last received.
    /// </summary>
    public DateTime LastDataReceived { get; set; }

    /// <summary>
    /// Time of the last health state change.
    /// </summary>
    public DateTime? LastStateChange { get; set; }

    /// <summary>
    /// Number of packets received.
    /// </summary>
    public long PacketCount { get; set; }

    /// <summary>
    /// Time since last data in milliseconds.
    /// </summary>
    public double MsSinceLastData => (DateTime.UtcNow - LastDataReceived).TotalMilliseconds;
}

/// <summary>
/// Arguments for input health change events.
/// </summary>
public class InputHealthEventArgs : EventArgs
{
    /// <summary>
    /// The name of the input.
    /// </summary>
    public string InputName { get; }

    /// <summary>
    /// Whether the input is now healthy.
    /// </summary>
    public bool IsHealthy { get; }

    /// <summary>
    /// The current health state details.
    /// </summary>
    public InputHealthState State { get; }

    /// <summary>
    /// Timestamp of this event.
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public InputHealthEventArgs(string inputName, bool isHealthy, InputHealthState state)
    {
        InputName = inputName;
        IsHealthy = isHealthy;
        State = state;
    }
}
