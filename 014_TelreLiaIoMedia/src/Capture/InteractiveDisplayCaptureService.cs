using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace TelreLia.Io.Media.Capture;

/// <summary>
/// Renders a page in headless Chromium and delivers its screencast as BGRA frames. Chromium is
/// driven over the DevTools protocol on a loopback port it picks itself.
/// </summary>
public sealed class InteractiveDisplayCaptureService : IAsyncDisposable
{
    /// <summary>Chromium's screencast runs at most at the display rate, 60 frames per second.</summary>
    private const int ScreencastMaxFps = 60;

    private readonly ChromiumBinaryProvider _chromium;
    private readonly ILogger _logger;
    private readonly bool _diagnostics;
    /// <summary>
    /// Requests awaiting a reply, keyed by the id sent with them. The receive loop completes them,
    /// and SendAsync removes each one whether or not a reply came.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly List<string> _stderrTail = [];
    private Process? _process;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _receiveLoop;
    private string? _profileDir;
    private int _nextId;
    private int _outputWidth;
    private int _outputHeight;
    private long _framesCaptured;
    private volatile bool _running;
    private volatile bool _disposing;
    private int _faulted;
    /// <summary>
    /// Continuations run asynchronously because the receive loop completes this. Run inline,
    /// StartAsync's next steps would run on the receive loop and delay every message behind them.
    /// </summary>
    private TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public InteractiveDisplayCaptureService(ChromiumBinaryProvider chromium, ILogger logger, bool diagnostics)
    {
        _chromium = chromium;
        _logger = logger;
        _diagnostics = diagnostics;
    }

    /// <summary>Raised for every decoded screencast frame, scaled to the output size.</summary>
    public event Action<CapturedFrame>? FrameCaptured;

    /// <summary>Raised once when the browser or its DevTools connection goes away unexpectedly.</summary>
    public event Action<string>? Faulted;

    public bool IsRunning => _running;
    public string? LastError { get; private set; }
    public long FramesCaptured => Interlocked.Read(ref _framesCaptured);

    /// <summary>
    /// Folder under which every capture keeps its browser profile, one sub-folder per capture
    /// named "{owner process id}-{guid}" so leftovers of an earlier run can be told apart.
    /// </summary>
    internal static string ProfileRoot => Path.Combine(Path.GetTempPath(), "telrelia-chromium");

    /// <summary>
    /// Starts Chromium at browserWidth x browserHeight, opens <paramref name="url"/> and starts the
    /// screencast. Returns once the page is loading; frames follow through FrameCaptured.
    /// </summary>
    public async Task StartAsync(
        string url,
        int browserWidth,
        int browserHeight,
        int outputWidth,
        int outputHeight,
        int frameRate,
        CancellationToken ct = default)
    {
        // _process is set once Chromium runs. StopBrowserAsync clears it again, including after a
        // failed start.
        if (_process is not null)
            throw new InvalidOperationException("Capture already started");

        var exe = _chromium.ResolvePath()
                  ?? throw new InvalidOperationException(ChromiumBinaryProvider.MissingMessage());
        // Clamped to at least 1 because these sizes feed SKImageInfo, the screencast's
        // maxWidth/maxHeight and every CapturedFrame.
        _outputWidth = Math.Max(1, outputWidth);
        _outputHeight = Math.Max(1, outputHeight);
        _cts = new CancellationTokenSource();

        // The process id plus a fresh guid keeps concurrent captures from sharing a profile and
        // its DevToolsActivePort file.
        _profileDir = Path.Combine(ProfileRoot, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_profileDir);

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        foreach (var arg in BrowserArguments(_profileDir, browserWidth, browserHeight))
            psi.ArgumentList.Add(arg);

        _logger.LogInformation("Starting Chromium capture {W}x{H} of {Url}", browserWidth, browserHeight, url);
        var process = Process.Start(psi) ?? throw new InvalidOperationException("Chromium failed to start");
        _process = process;
        // Without EnableRaisingEvents the Exited handler below never runs.
        process.EnableRaisingEvents = true;
        // This also fires when StopBrowserAsync kills Chromium; Fault ignores it then because
        // _disposing is already set.
        process.Exited += (_, _) => Fault($"Chromium exited (code {SafeExitCode(process)}). {StderrSummary()}");
        // Both redirected streams must be read so a full pipe never stalls Chromium. Only stderr
        // is kept, for error messages.
        _ = Task.Run(() => Drain(process.StandardError, keep: true));
        _ = Task.Run(() => Drain(process.StandardOutput, keep: false));

        try
        {
            var port = await WaitForDevToolsPortAsync(process, ct).ConfigureAwait(false);
            var wsUrl = await FindPageSocketAsync(port, ct).ConfigureAwait(false);

            _socket = new ClientWebSocket();
            await _socket.ConnectAsync(new Uri(wsUrl), ct).ConfigureAwait(false);
            // Started before the first command, because replies reach SendAsync only through this
            // loop.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_socket, _cts.Token));

            // Page events, Page.loadEventFired included, arrive only after Page.enable. Runtime
            // events only feed the diagnostics log.
            await SendAsync("Page.enable", null, ct).ConfigureAwait(false);
            if (_diagnostics)
                await SendAsync("Runtime.enable", null, ct).ConfigureAwait(false);
            // Scale factor 1 makes screenshot and screencast pixels match the browser size.
            await SendAsync("Emulation.setDeviceMetricsOverride", new JsonObject
            {
                ["width"] = browserWidth,
                ["height"] = browserHeight,
                ["deviceScaleFactor"] = 1,
                ["mobile"] = false
            }, ct).ConfigureAwait(false);

            // Replaced right before navigating, so only a load event from the navigation to url
            // completes the wait below.
            _loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var nav = await SendAsync("Page.navigate", new JsonObject { ["url"] = url }, ct).ConfigureAwait(false);
            // A page that cannot be opened is reported in the result's errorText, not as a
            // protocol error.
            if (nav.TryGetProperty("errorText", out var navError) && !string.IsNullOrEmpty(navError.GetString()))
                throw new InvalidOperationException($"Chromium could not open {url}: {navError.GetString()}");

            // The screencast attaches to the page's renderer, which the navigation may replace:
            // start it once the page has loaded (or after a grace period for a slow page).
            try
            {
                // A timeout only logs. Cancellation through ct is thrown and handled by the catch
                // below like any other failure.
                await _loaded.Task.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Capture page {Url} still loading; starting the screencast anyway", url);
            }

            // The screencast sends frames only when the page repaints, so a still page would
            // deliver none: a screenshot provides the first frame.
            var shot = await SendAsync("Page.captureScreenshot", new JsonObject
            {
                ["format"] = "jpeg",
                ["quality"] = 90
            }, ct).ConfigureAwait(false);
            // The screenshot goes through the same decode, scale and count as screencast frames;
            // an undecodable shot is only logged.
            EmitFrame(shot.GetProperty("data").GetString()!);

            // Chromium paints at up to 60 fps; everyNthFrame thins that to the wanted rate.
            var everyNth = Math.Max(1, (int)Math.Round(ScreencastMaxFps / (double)Math.Max(1, frameRate)));
            // maxWidth/maxHeight only bound Chromium's frames; EmitFrame still scales each one to
            // exactly the output size.
            await SendAsync("Page.startScreencast", new JsonObject
            {
                ["format"] = "jpeg",
                ["quality"] = 90,
                ["maxWidth"] = _outputWidth,
                ["maxHeight"] = _outputHeight,
                ["everyNthFrame"] = everyNth
            }, ct).ConfigureAwait(false);

            // Set only after every step above has succeeded.
            _running = true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Socket, browser and profile folder are torn down before rethrowing, so a failed
            // start leaves no Chromium running.
            await StopBrowserAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set before stopping so the Exited event and receive-loop errors caused by the shutdown
        // are not reported as faults.
        _disposing = true;
        _running = false;
        await StopBrowserAsync().ConfigureAwait(false);
        // Disposed after StopBrowserAsync has waited for the receive loop, which sends frame acks
        // through this gate.
        _sendGate.Dispose();
    }

    private static IEnumerable<string> BrowserArguments(string profileDir, int width, int height)
    {
        yield return "--headless";
        // Chromium refuses to run as root with its sandbox on.
        if (OperatingSystem.IsLinux() && Environment.UserName == "root")
            yield return "--no-sandbox";
        yield return "--disable-gpu";
        yield return "--disable-dev-shm-usage";
        yield return "--disable-quic";
        yield return "--no-first-run";
        yield return "--no-default-browser-check";
        yield return "--disable-background-networking";
        yield return "--disable-component-update";
        yield return "--disable-sync";
        yield return "--hide-scrollbars";
        yield return "--mute-audio";
        // DevTools listens on loopback only. Port 0 lets Chromium choose a free port, which
        // WaitForDevToolsPortAsync reads back.
        yield return "--remote-debugging-address=127.0.0.1";
        yield return "--remote-debugging-port=0";
        yield return "--user-data-dir=" + profileDir;
        yield return $"--window-size={Math.Max(1, width)},{Math.Max(1, height)}";
        // Chromium starts blank; the real page is opened with Page.navigate once Page events are
        // on, so its load event is seen.
        yield return "about:blank";
    }

    /// <summary>Chromium writes the port it chose to DevToolsActivePort in the profile folder.</summary>
    private async Task<int> WaitForDevToolsPortAsync(Process process, CancellationToken ct)
    {
        // The file may exist yet be empty or half written, so a missing or unparsable first line
        // is simply retried.
        var file = Path.Combine(_profileDir!, "DevToolsActivePort");
        var deadline = Stopwatch.StartNew();
        // Polled every 50 ms for up to 20 s. An early Chromium exit fails at once with the tail of
        // its stderr.
        while (deadline.Elapsed < TimeSpan.FromSeconds(20))
        {
            ct.ThrowIfCancellationRequested();
            if (process.HasExited)
                throw new InvalidOperationException($"Chromium exited before DevTools was ready. {StderrSummary()}");
            if (File.Exists(file))
            {
                try
                {
                    var lines = await File.ReadAllLinesAsync(file, ct).ConfigureAwait(false);
                    if (lines.Length > 0 && int.TryParse(lines[0], out var port) && port > 0)
                        return port;
                }
                catch (IOException)
                {
                    // Still being written.
                }
            }

            await Task.Delay(50, ct).ConfigureAwait(false);
        }

        throw new TimeoutException($"Chromium did not open its DevTools port in time. {StderrSummary()}");
    }

    private static async Task<string> FindPageSocketAsync(int port, CancellationToken ct)
    {
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        // Up to 50 tries, 100 ms apart. Only a missing page target is retried; a failing request
        // ends the search at once.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var json = await http.GetStringAsync("json/list", ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            foreach (var target in doc.RootElement.EnumerateArray())
            {
                // The first "page" target with a debugger URL is used; other target types are
                // skipped.
                if (target.TryGetProperty("type", out var type) && type.GetString() == "page" &&
                    target.TryGetProperty("webSocketDebuggerUrl", out var ws))
                {
                    return ws.GetString()!;
                }
            }

            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        throw new InvalidOperationException("Chromium has no page to capture");
    }

    private async Task<JsonElement> SendAsync(string method, JsonObject? parameters, CancellationToken ct)
    {
        var socket = _socket ?? throw new InvalidOperationException("DevTools not connected");
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply arriving at once still finds its entry.
        _pending[id] = tcs;
        var message = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        try
        {
            await SendRawAsync(socket, message, ct).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each command gets 15 s. On timeout or cancellation WaitAsync throws
            // OperationCanceledException, and a late reply is dropped because its entry is gone.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            return await tcs.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task SendRawAsync(ClientWebSocket socket, JsonObject message, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        // A WebSocket takes one send at a time.
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Messages larger than 64 KB arrive in several reads, so fragments are gathered until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    // A close from Chromium is treated like any other lost connection and ends in
                    // Fault.
                    if (result.MessageType == WebSocketMessageType.Close)
                        throw new WebSocketException("DevTools connection closed");
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // GetBuffer is valid only up to Length, hence the explicit slice. The document is
                // disposed after handling, so anything kept from it must be cloned.
                using var doc = JsonDocument.Parse(message.GetBuffer().AsMemory(0, (int)message.Length));
                // Awaited in turn, so a frame's ack is sent before the next message is read.
                await HandleMessageAsync(socket, doc.RootElement, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // During a stop _disposing is already set, so Fault ignores the error caused by Abort.
            Fault("Chromium DevTools connection lost: " + ex.Message);
        }
    }

    private async Task HandleMessageAsync(ClientWebSocket socket, JsonElement root, CancellationToken ct)
    {
        // Replies carry an id, events a method. A reply whose request already timed out finds no
        // entry and is dropped, as are replies to frame acks.
        if (root.TryGetProperty("id", out var idProp))
        {
            if (_pending.TryGetValue(idProp.GetInt32(), out var tcs))
            {
                if (root.TryGetProperty("error", out var error))
                    tcs.TrySetException(new InvalidOperationException(
                        error.TryGetProperty("message", out var m) ? m.GetString() : error.ToString()));
                else
                    tcs.TrySetResult(root.TryGetProperty("result", out var r) ? r.Clone() : default);
            }

            return;
        }

        var method = root.TryGetProperty("method", out var mProp) ? mProp.GetString() : null;
        var p = root.TryGetProperty("params", out var pp) ? pp : default;
        switch (method)
        {
            case "Page.screencastFrame":
                EmitFrame(p.GetProperty("data").GetString()!);
                // Chromium sends the next frame only after this one is acknowledged.
                await SendRawAsync(socket, new JsonObject
                {
                    ["id"] = Interlocked.Increment(ref _nextId),
                    ["method"] = "Page.screencastFrameAck",
                    ["params"] = new JsonObject { ["sessionId"] = p.GetProperty("sessionId").GetInt32() }
                }, ct).ConfigureAwait(false);
                break;
            case "Page.loadEventFired":
                _loaded.TrySetResult();
                break;
            case "Inspector.targetCrashed":
                Fault("Chromium page crashed");
                break;
            case "Inspector.detached":
                Fault("Chromium detached: " + (p.TryGetProperty("reason", out var reason) ? reason.GetString() : "unknown"));
                break;
            // These events arrive only when diagnostics sent Runtime.enable.
            case "Runtime.consoleAPICalled" when _diagnostics:
                _logger.LogInformation("Capture page console.{Type}: {Args}",
                    p.GetProperty("type").GetString(), p.GetProperty("args").ToString());
                break;
            case "Runtime.exceptionThrown" when _diagnostics:
                _logger.LogWarning("Capture page exception: {Details}", p.GetProperty("exceptionDetails").ToString());
                break;
        }
    }

    private void EmitFrame(string base64)
    {
        byte[] bgra;
        try
        {
            // Any decode or scale failure drops the frame without counting it.
            bgra = DecodeToBgra(Convert.FromBase64String(base64), _outputWidth, _outputHeight);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Screencast frame could not be decoded");
            return;
        }

        var count = Interlocked.Increment(ref _framesCaptured);
        // Logs the first frame and every 300th; at 30 fps that is every 10 s.
        if (_diagnostics && (count == 1 || count % 300 == 0))
            _logger.LogInformation("Capture delivered {Count} frames", count);

        try
        {
            // Raised on the receive loop, or in StartAsync for the first shot. A throwing handler
            // is logged so it cannot end the receive loop.
            FrameCaptured?.Invoke(new CapturedFrame { Bgra = bgra, Width = _outputWidth, Height = _outputHeight });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Captured frame handler failed");
        }
    }

    /// <summary>Decodes a JPEG/PNG and scales it to exactly width x height, tightly packed BGRA.</summary>
    internal static byte[] DecodeToBgra(byte[] encoded, int width, int height)
    {
        using var decoded = SKBitmap.Decode(encoded) ?? throw new InvalidDataException("Unreadable image");
        // Scaled to exactly width x height, without keeping the aspect ratio. A 1280 x 720 target
        // yields 1280 * 720 * 4 = 3,686,400 bytes.
        using var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        if (!decoded.ScalePixels(target, new SKSamplingOptions(SKFilterMode.Linear)))
            throw new InvalidDataException("Image could not be scaled");
        return target.GetPixelSpan().ToArray();
    }

    private void Fault(string message)
    {
        // Reports at most once per instance, and never while stopping or disposing.
        if (_disposing || Interlocked.Exchange(ref _faulted, 1) == 1)
            return;
        _running = false;
        LastError = message;
        _logger.LogWarning("Interactive capture stopped: {Message}", message);
        // Raised on the thread that noticed the fault: the receive loop or the process Exited
        // callback.
        Faulted?.Invoke(message);
    }

    private async Task StopBrowserAsync()
    {
        _disposing = true;
        // Order matters: cancel and abort unblock the receive loop, which gets up to 2 s to end
        // before the socket is disposed.
        try { _cts?.Cancel(); } catch { }

        if (_socket is not null)
        {
            try { _socket.Abort(); } catch { }
            if (_receiveLoop is not null)
            {
                try { await _receiveLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
                _receiveLoop = null;
            }

            _socket.Dispose();
            _socket = null;
        }

        var process = _process;
        _process = null;
        if (process is not null)
        {
            try
            {
                if (!process.HasExited)
                {
                    // The whole tree is killed because Chromium runs its renderers as child
                    // processes; it then gets up to 5 s to exit.
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Chromium stop failed");
            }

            process.Dispose();
        }

        if (_profileDir is not null)
        {
            // Deleted only after Chromium is gone, since it holds files in the profile open.
            // Failures are ignored and leave the folder under ProfileRoot.
            try { Directory.Delete(_profileDir, recursive: true); } catch { }
            _profileDir = null;
        }

        // Fields are cleared as they are released, so a second call does nothing.
        _cts?.Dispose();
        _cts = null;
    }

    private void Drain(StreamReader reader, bool keep)
    {
        try
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Stdout is read only to keep its pipe empty. Stderr keeps its last 12 non-blank
                // lines.
                if (!keep || string.IsNullOrWhiteSpace(line)) continue;
                lock (_stderrTail)
                {
                    _stderrTail.Add(line.Trim());
                    if (_stderrTail.Count > 12) _stderrTail.RemoveAt(0);
                }

                if (_diagnostics)
                    _logger.LogDebug("chromium: {Line}", line);
            }
        }
        catch
        {
            // process gone
        }
    }

    private string StderrSummary()
    {
        // Only the last 3 lines go into error messages.
        lock (_stderrTail)
            return string.Join(" | ", _stderrTail.TakeLast(3));
    }

    private static string SafeExitCode(Process process)
    {
        // ExitCode throws when the process has not exited or its handle is gone; "?" is shown
        // then.
        try { return process.ExitCode.ToString(); } catch { return "?"; }
    }
}
