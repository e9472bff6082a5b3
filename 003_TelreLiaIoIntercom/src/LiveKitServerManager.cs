/*
 * Runs a livekit-server child process and reports its state through Status, StatusMessage and
 * StatusChanged. StartAsync and StopAsync share a one-slot semaphore. A start acquires the binary,
 * kills a server left from an earlier run via a PID file, writes livekit.yaml and launches the
 * process. It then polls the HTTP port for up to 15 seconds before starting a background monitor,
 * which probes every 2 seconds and relaunches an exited process with backoff. Server output feeds
 * a five-line buffer used in failure messages.
 */
using System.Diagnostics;
using TelreLia.Core.Intercom;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Intercom;

/// <summary>
/// Owns the embedded LiveKit server process: writes its config, launches it, watches its
/// health and restarts it when it exits.
/// </summary>
public class LiveKitServerManager : IDisposable
{
    /// <summary>
    /// Held for the whole of StartAsync and StopAsync so the two never interleave; the monitor loop
    /// and Dispose do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILogger<LiveKitServerManager> _logger;
    private readonly string _intercomDataDir;
    private readonly LiveKitBinaryProvider _binaryProvider;
    /// <summary>
    /// Newest five non-blank, trimmed output lines; locked on itself because output callbacks
    /// arrive on other threads.
    /// </summary>
    private readonly Queue<string> _recentOutput = new();

    private Process? _process;
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;
    private volatile LiveKitStatus _status;
    private volatile string? _statusMessage;
    /// <summary>
    /// Reset to 0 after a successful probe, or after the 60 second pause that follows five
    /// attempts.
    /// </summary>
    private int _restartCount;

    public LiveKitStatus Status => _status;
    public string? StatusMessage => _statusMessage;
    public int? ProcessId => _process is { HasExited: false } p ? p.Id : null;
    public int Port { get; private set; } = 7880;
    public int TcpPort { get; private set; } = 7881;
    public DateTime? StartedAt { get; private set; }
    public int RestartCount => _restartCount;

    public event Action<LiveKitStatus>? StatusChanged;

    public LiveKitServerManager(string intercomDataDir, ILogger<LiveKitServerManager> logger)
    {
        _intercomDataDir = intercomDataDir;
        _logger = logger;
        _binaryProvider = new LiveKitBinaryProvider(intercomDataDir, logger);
    }

    /// <summary>
    /// Starts LiveKit: binary → orphan cleanup → write livekit.yaml → launch →
    /// health-poll (≤15s) → start the monitor. Failures are reported through Status.
    /// </summary>
    public async Task<bool> StartAsync(IntercomSettings settings, LiveKitCredentials credentials,
        CancellationToken ct = default)
    {
        // If ct is cancelled while waiting, the throw happens before the try, so no release runs
        // for a slot that was never taken.
        await _gate.WaitAsync(ct);
        try
        {
            // A live process marked Degraded or Unhealthy does not return early here; it goes
            // through the full start sequence again.
            if (_process is { HasExited: false } && _status is LiveKitStatus.Running or LiveKitStatus.Starting)
                return true;

            // A monitor left from an earlier start is cancelled and awaited so it cannot restart
            // the process alongside the new one.
            await StopMonitorAsync();

            SetStatus(LiveKitStatus.Starting, "Starting LiveKit server…");

            Port = settings.LiveKitPort;
            // For example, LiveKitPort 7880 gives ICE TCP port 7881.
            TcpPort = settings.LiveKitPort + 1;

            var (binary, binaryError) = await _binaryProvider.AcquireAsync(
                msg => SetStatus(LiveKitStatus.Starting, msg), ct);
            if (binary == null)
            {
                SetStatus(LiveKitStatus.Unhealthy, binaryError ?? "livekit-server binary not found");
                return false;
            }
            _binaryProvider.EnsureLaunchable(binary);

            // Runs before launching so that a server recorded in the PID file by an earlier run is
            // stopped first.
            await CleanupOrphanedProcessesAsync();

            string configPath = WriteConfig(settings, credentials);
            if (!StartProcess(binary, configPath))
                return false;

            if (!await WaitForHealthyAsync(ct))
            {
                // The newest server output line, if any, explains the failure in the status
                // message.
                var last = LastOutputLine();
                SetStatus(LiveKitStatus.Unhealthy, last is null
                    ? "LiveKit did not become healthy within 15s"
                    : $"LiveKit did not become healthy: {last}");
                return false;
            }

            // Created only after the first healthy probe, so a server that never became healthy is
            // not restarted; the task is stored rather than awaited so that StopMonitorAsync can
            // await it.
            _monitorCts = new CancellationTokenSource();
            _monitorTask = MonitorHealthAsync(settings, credentials, _monitorCts.Token);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The monitor is cancelled before the process is killed, so it cannot see the exit and
    /// relaunch.
    /// </summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopMonitorAsync();

            await StopProcessAsync();
            SetStatus(LiveKitStatus.Disabled, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers hold _gate; only cancellation of the awaited monitor is swallowed.
    /// </summary>
    private async Task StopMonitorAsync()
    {
        _monitorCts?.Cancel();
        if (_monitorTask != null)
        {
            try { await _monitorTask; }
            catch (OperationCanceledException) { }
        }
        _monitorCts = null;
        _monitorTask = null;
    }

    /// <summary>Renders livekit.yaml into the intercom data directory and returns its path.</summary>
    private string WriteConfig(IntercomSettings settings, LiveKitCredentials credentials)
    {
        Directory.CreateDirectory(_intercomDataDir);
        var configPath = Path.Combine(_intercomDataDir, "livekit.yaml");
        // Recomputed because monitor restarts call this without going through StartAsync.
        var tcpPort = settings.LiveKitPort + 1;
        TcpPort = tcpPort;
        var yaml = LiveKitServerYaml.Render(settings.LiveKitPort, tcpPort, settings.RtcPortStart, settings.RtcPortEnd,
            credentials.ApiKey, credentials.ApiSecret);
        // Rewritten on every start and restart, so each new process reads the current ports and
        // credentials.
        File.WriteAllText(configPath, yaml);
        _logger.LogInformation("LiveKit full ICE (ICE-lite off) http={Port} ice-tcp={Tcp} rtp={Start}-{End}",
            settings.LiveKitPort, tcpPort, settings.RtcPortStart, settings.RtcPortEnd);
        return configPath;
    }

    private bool StartProcess(string binaryPath, string configPath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = binaryPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("--config");
        startInfo.ArgumentList.Add(configPath);

        try
        {
            _process = Process.Start(startInfo);
            if (_process == null)
            {
                SetStatus(LiveKitStatus.Unhealthy, "Failed to start livekit-server process");
                return false;
            }

            StartedAt = DateTime.UtcNow;
            // Lets CleanupOrphanedProcessesAsync find and kill this process on a later start; a
            // failed write only loses that cleanup.
            try { File.WriteAllText(PidFilePath, _process.Id.ToString()); } catch { }
            _logger.LogInformation("Started livekit-server (PID {Pid}) from {Path}", _process.Id, binaryPath);

            // Both streams feed the recent-output buffer and the debug log; a null Data marks the
            // end of a stream and is ignored.
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null) { RecordOutput(e.Data); _logger.LogDebug("[livekit] {Line}", e.Data); }
            };
            _process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null) { RecordOutput(e.Data); _logger.LogDebug("[livekit] {Line}", e.Data); }
            };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not start livekit-server at {Path}", binaryPath);
            SetStatus(LiveKitStatus.Unhealthy, $"Could not start livekit-server: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Polls every 500 ms for up to 15 seconds, each request limited to 2 seconds, and any 2xx
    /// response sets Running. It returns false at once when the process is gone or exits, and false
    /// when the time runs out; cancellation of ct propagates to the caller.
    /// </summary>
    private async Task<bool> WaitForHealthyAsync(CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var healthUrl = $"http://127.0.0.1:{Port}";
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromSeconds(15))
        {
            ct.ThrowIfCancellationRequested();
            if (_process == null || _process.HasExited)
                return false;

            // HttpClient timeouts surface as TaskCanceledException and are retried by the catch
            // below; its filter lets cancellation of ct escape instead.
            try
            {
                var response = await http.GetAsync(healthUrl, ct);
                if (response.IsSuccessStatusCode)
                {
                    SetStatus(LiveKitStatus.Running, null);
                    _logger.LogInformation("LiveKit healthy after {Elapsed:F1}s", sw.Elapsed.TotalSeconds);
                    return true;
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
            await Task.Delay(500, ct);
        }
        return false;
    }

    private async Task MonitorHealthAsync(IntercomSettings settings, LiveKitCredentials credentials, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var healthUrl = $"http://127.0.0.1:{Port}";
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_process == null || _process.HasExited)
                {
                    _logger.LogWarning("LiveKit process has exited");
                    if (_restartCount < 5)
                    {
                        Interlocked.Increment(ref _restartCount);
                        // Backoff doubles per attempt: attempts 1 to 5 wait 1, 2, 4, 8 and 16
                        // seconds.
                        var delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, _restartCount - 1), 30));
                        SetStatus(LiveKitStatus.Degraded,
                            $"LiveKit exited — restarting in {delay.TotalSeconds:F0}s (attempt {_restartCount}/{5})");
                        await Task.Delay(delay, ct);

                        // Only a binary that is already present is used; when none resolves,
                        // nothing launches and the next pass counts another attempt.
                        var binary = _binaryProvider.ResolveExisting();
                        if (binary != null)
                        {
                            _binaryProvider.EnsureLaunchable(binary);
                            var configPath = WriteConfig(settings, credentials);
                            // The health wait's result is ignored; the probe on the next pass
                            // decides the status.
                            if (StartProcess(binary, configPath))
                                await WaitForHealthyAsync(ct);
                        }
                    }
                    else
                    {
                        SetStatus(LiveKitStatus.Unhealthy,
                            $"LiveKit exceeded {5} restarts; pausing 60s");
                        await Task.Delay(TimeSpan.FromSeconds(60), ct);
                        // After the pause the count restarts at zero, so another cycle of five
                        // attempts follows while the process stays down.
                        Interlocked.Exchange(ref _restartCount, 0);
                    }
                    // Skips the 2 second poll delay, since this branch has already waited.
                    continue;
                }

                var response = await http.GetAsync(healthUrl, ct);
                if (response.IsSuccessStatusCode)
                {
                    // Set only on a change, so StatusChanged fires once per transition; clearing
                    // the count makes the next exit start again at a 1 second backoff.
                    if (_status != LiveKitStatus.Running)
                        SetStatus(LiveKitStatus.Running, null);
                    if (_restartCount > 0)
                        Interlocked.Exchange(ref _restartCount, 0);
                }
                else if (_status == LiveKitStatus.Running)
                {
                    // A failing status code only demotes Running; Degraded and Unhealthy are left
                    // as they are.
                    SetStatus(LiveKitStatus.Degraded, $"Health probe returned {(int)response.StatusCode}");
                }
            }
            catch (HttpRequestException)
            {
                if (_status == LiveKitStatus.Running)
                    SetStatus(LiveKitStatus.Degraded, "Health probe not responding");
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation of ct during the probe or a delay ends the loop; a probe timeout
                // while ct is still active falls to the general catch and is only logged.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "LiveKit health check error");
            }

            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private string PidFilePath => Path.Combine(_intercomDataDir, "livekit.pid");

    /// <summary>
    /// Whatever happens, the PID file is deleted afterwards and errors are only logged, so the
    /// start sequence continues.
    /// </summary>
    private async Task CleanupOrphanedProcessesAsync()
    {
        try
        {
            if (!File.Exists(PidFilePath))
                return;
            var raw = await File.ReadAllTextAsync(PidFilePath);
            if (!int.TryParse(raw.Trim(), out var pid))
                return;

            Process orphan;
            try { orphan = Process.GetProcessById(pid); }
            catch (ArgumentException) { return; }

            using (orphan)
            {
                // The name check keeps a PID that was reused by an unrelated program from being
                // killed.
                if (!orphan.ProcessName.Contains("livekit", StringComparison.OrdinalIgnoreCase))
                    return;
                try
                {
                    _logger.LogInformation("Killing orphaned livekit-server (PID {Pid})", orphan.Id);
                    orphan.Kill(entireProcessTree: true);
                    // The wait is capped at 3 seconds; on timeout the start still carries on.
                    using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await orphan.WaitForExitAsync(waitCts.Token);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("Timed out waiting for orphan {Pid} to exit", orphan.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error during orphan cleanup");
        }
        finally
        {
            try { File.Delete(PidFilePath); } catch { }
        }
    }

    private async Task StopProcessAsync()
    {
        // The field is cleared and the PID file deleted first, so ProcessId reports null at once;
        // the wait after the kill has no timeout.
        var process = _process;
        _process = null;
        try { File.Delete(PidFilePath); } catch { }
        if (process == null || process.HasExited)
            return;

        _logger.LogInformation("Stopping livekit-server (PID {Pid})", process.Id);
        try
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping livekit-server");
        }
        finally
        {
            process.Dispose();
        }
    }

    private void RecordOutput(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;
        lock (_recentOutput)
        {
            _recentOutput.Enqueue(line.Trim());
            // A sixth line drops the oldest, so five are kept.
            while (_recentOutput.Count > 5)
                _recentOutput.Dequeue();
        }
    }

    private string? LastOutputLine()
    {
        lock (_recentOutput)
            return _recentOutput.Count > 0 ? _recentOutput.Last() : null;
    }

    private void SetStatus(LiveKitStatus status, string? message)
    {
        _status = status;
        _statusMessage = message;
        // Handler exceptions are swallowed so that a throwing subscriber cannot stop a start or
        // the monitor.
        try { StatusChanged?.Invoke(status); } catch { }
    }

    public void Dispose()
    {
        try { _monitorCts?.Cancel(); } catch { }
        try { _monitorCts?.Dispose(); } catch { }
        try
        {
            if (_process != null && !_process.HasExited)
                _process.Kill(entireProcessTree: true);
            _process?.Dispose();
        }
        catch { }
        GC.SuppressFinalize(this);
    }
}
