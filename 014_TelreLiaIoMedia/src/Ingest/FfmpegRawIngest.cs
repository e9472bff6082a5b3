/*
 * Runs an external ffmpeg process that pulls a stream from a URL and writes raw BGRA video and
 * 16-bit mono PCM audio to two loopback TCP listeners that this class opens first. StartAsync
 * binds the listeners on OS-chosen ports, builds the command line from those ports with
 * BuildArguments and starts ffmpeg. It then accepts ffmpeg's connections, either waiting up to 20
 * seconds for video or accepting it in the background. Background readers cut each socket into
 * fixed-size frames and raise VideoReceived and AudioReceived once per frame. A stderr drain keeps
 * ffmpeg's recent lines for LastErrorSummary and raises Faulted on a non-zero exit, while
 * StopAsync cancels the shared token source, kills the process tree and completes the task awaited
 * by WaitForExitAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Raw BGRA video + raw S16LE mono audio from RTSP/TCP/… via an external ffmpeg binary.
///
/// We expose ffmpeg's output on local TCP sockets (rather than stdout):
///   • one socket per elementary stream — no need for a muxing container or a demuxer here;
///   • binary-safe and independently flow-controlled.
/// </summary>
public sealed class FfmpegRawIngest : IAsyncDisposable
{
    public const int DefaultWidth = 1280;
    public const int DefaultHeight = 720;
    public const int AudioSampleRate = 48000;
    public const int AudioChannels = 1;
    /// <summary>
    /// At 48000 Hz mono, 480 samples are 10 ms, or 960 bytes of S16LE per AudioReceived frame.
    /// </summary>
    public const int AudioFrameSamples = 480; // 10 ms

    private readonly string _ffmpegPath;
    private readonly string _url;
    private readonly int _width;
    private readonly int _height;
    private readonly string? _extraInputArgs;
    private readonly bool _scaleVideo;
    private readonly bool _requireVideo;
    private readonly bool _includeAudio;
    private readonly bool _includeVideo;
    private readonly ILogger _logger;
    private Process? _process;
    /// <summary>
    /// Linked to the caller's token in StartAsync and cancelled by StopAsync; the accept and read
    /// loops all observe its token.
    /// </summary>
    private CancellationTokenSource? _cts;

    public event Action<IngestVideoFrame>? VideoReceived;
    public event Action<IngestAudioFrame>? AudioReceived;
    public event Action<string>? Faulted;

    public int Width => _width;
    public int Height => _height;

    /// <summary>Tail of ffmpeg's stderr — the first thing to check when the stream won't open.</summary>
    private readonly List<string> _stderrTail = [];
    /// <summary>
    /// Guards _stderrTail, which the stderr drain thread appends to while LastErrorSummary may read
    /// it from any thread.
    /// </summary>
    private readonly object _stderrGate = new();
    /// <summary>
    /// Completed by the Exited event, by the end of the stderr drain or by StopAsync, whichever
    /// comes first; TrySetResult turns the later calls into no-ops, and asynchronous continuations
    /// keep awaiters off those threads.
    /// </summary>
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string LastError { get; private set; } = "";

    public FfmpegRawIngest(
        string ffmpegPath,
        string url,
        ILogger logger,
        int width = DefaultWidth,
        int height = DefaultHeight,
        string? extraInputArgs = null,
        bool scaleVideo = true,
        bool requireVideo = true,
        bool includeAudio = true,
        bool includeVideo = true)
    {
        _ffmpegPath = ffmpegPath;
        _url = url;
        _logger = logger;
        // Clamped so a tiny or zero request still yields a usable frame: a width of 100 becomes
        // 160, and a height of 0 becomes 90.
        _width = Math.Max(160, width);
        _height = Math.Max(90, height);
        _extraInputArgs = extraInputArgs;
        _scaleVideo = scaleVideo;
        _requireVideo = requireVideo;
        _includeAudio = includeAudio;
        _includeVideo = includeVideo;
    }

    /// <summary>Builds the ffmpeg argument list (exposed for tests and diagnostics).</summary>
    public static string BuildArguments(
        string url,
        int videoPort,
        int audioPort,
        int width = DefaultWidth,
        int height = DefaultHeight,
        string? extraInputArgs = null,
        bool scaleVideo = true,
        bool requireVideo = true,
        bool includeAudio = true,
        bool includeVideo = true)
    {
        var a = new System.Text.StringBuilder();
        a.Append("-hide_banner -nostdin -loglevel warning ");
        a.Append("-fflags nobuffer -flags low_delay ");
        if (!string.IsNullOrWhiteSpace(extraInputArgs))
            a.Append(extraInputArgs!.Trim()).Append(' ');
        // Some RTSP cameras negotiate UDP then stall mid-stream; TCP keeps long-running
        // shows stable. A listening ingest brings its own -rtsp_flags in the extra args.
        if (StreamUrl.PreferRtspTcp(url) &&
            extraInputArgs?.Contains("rtsp_flags listen", StringComparison.OrdinalIgnoreCase) != true)
        {
            // Added only when StreamUrl.PreferRtspTcp accepts the URL and the extra args do not
            // already contain rtsp_flags listen, so the two flag sets are never combined.
            a.Append("-rtsp_transport tcp -rtsp_flags prefer_tcp ");
            a.Append("-timeout 20000000 ");
        }
        if (StreamUrl.IsSecureRtsp(url))
            // Camera/NVR RTSP/TLS bridges commonly use self-signed certificates.
            a.Append("-tls_verify 0 ");
        a.Append("-i ").Append(Quote(url)).Append(' ');

        // A disabled stream emits no output at all, so its port argument, which StartAsync leaves
        // at 0, is never used.
        if (includeVideo)
        {
            // The trailing ? makes the map optional, so without requireVideo ffmpeg keeps running
            // when the input has no video instead of failing.
            a.Append(requireVideo ? "-map 0:v:0 " : "-map 0:v:0? ");
            a.Append("-an -f rawvideo -pix_fmt bgra ");
            // Example: a 640x480 source going into 1280x720 is scaled to 960x720, keeping its
            // aspect and never exceeding the target, then padded with 160 black columns on each
            // side. Without scaling, -s still forces the output size, which the reader's fixed
            // frame length depends on.
            if (scaleVideo)
                a.Append("-vf ").Append(Quote(
                    $"scale={width}:{height}:flags=neighbor:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:black")).Append(' ');
            else
                a.Append("-s ").Append(width).Append('x').Append(height).Append(' ');
            a.Append($"tcp://127.0.0.1:{videoPort}");
        }
        if (includeAudio)
        {
            // Separates the two outputs when both exist, so an audio-only command has no stray
            // space.
            if (includeVideo)
                a.Append(' ');
            // -vn keeps video out of the audio output, just as -an keeps audio out of the video
            // output; the optional map lets inputs without audio still run.
            a.Append("-map 0:a:0? -vn -f s16le -ac ").Append(AudioChannels);
            a.Append(" -ar ").Append(AudioSampleRate).Append(' ');
            a.Append($"tcp://127.0.0.1:{audioPort}");
        }

        return a.ToString();
    }

    /// <summary>
    /// <paramref name="waitForVideo"/>: when true, waits up to 20 seconds for ffmpeg to open
    /// the video socket before returning and throws a <see cref="TimeoutException"/> carrying
    /// ffmpeg's last words otherwise. When false, the video socket is accepted in the
    /// background and a failure is reported through <see cref="Faulted"/>.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default, bool waitForVideo = true)
    {
        // Linked so that cancelling the caller's token also stops every background loop started
        // below.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        TcpListener? vl = null;
        TcpListener? al = null;

        int videoPort = 0, audioPort = 0;

        if (_includeVideo)
        {
            // Port 0 lets the OS pick a free loopback port, which is read back so the command line
            // can point ffmpeg at it. Listening starts before ffmpeg launches, so ffmpeg's connect
            // cannot arrive ahead of the listener.
            vl = new TcpListener(IPAddress.Loopback, 0);
            vl.Start();
            videoPort = ((IPEndPoint)vl.LocalEndpoint).Port;
        }
        if (_includeAudio)
        {
            al = new TcpListener(IPAddress.Loopback, 0);
            al.Start();
            audioPort = ((IPEndPoint)al.LocalEndpoint).Port;
        }

        var argsStr = BuildArguments(_url, videoPort, audioPort, _width, _height, _extraInputArgs,
            _scaleVideo, _requireVideo, _includeAudio, _includeVideo);
        _logger.LogInformation("FFmpeg ingest starting ({W}x{H}) {Url}", _width, _height, StreamUrl.Redact(_url));

        var psi = new ProcessStartInfo
        {
            FileName = _ffmpegPath,
            Arguments = argsStr,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = false,
            CreateNoWindow = true,
        };

        Process process;
        try
        {
            // If the start throws, both listeners are stopped before the exception is rethrown, so
            // no port stays bound.
            process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg failed to start");
        }
        catch
        {
            vl?.Stop();
            al?.Stop();
            throw;
        }
        _process = process;
        // Needed for the Exited event to fire, which completes _exited as soon as ffmpeg ends.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            _exited.TrySetResult();
        };

        // Drain stderr so the pipe never fills and stalls ffmpeg.
        _ = Task.Run(() => DrainStderr(process), _cts.Token);

        // Start accept+read in the background immediately — ffmpeg will connect as soon as its
        // muxer opens, and StopAsync will cancel if needed.
        if (_includeAudio && al is not null)
            _ = Task.Run(async () =>
            {
                try
                {
                    // A null client means the accept failed or was cancelled, and that is treated
                    // as an input with no audio track.
                    var ac = await AcceptOptionalAudioAsync(al, _cts!.Token).ConfigureAwait(false);
                    if (ac is not null) await ReadAudioAsync(ac, al, _cts!.Token).ConfigureAwait(false);
                    else { try { al.Stop(); } catch { } _logger.LogInformation("FFmpeg ingest has no audio track — video only"); }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "FFmpeg audio accept ended"); }
            }, _cts.Token);
        else try { al?.Stop(); } catch { }

        // Audio-only ingest returns here, because there is no video socket to wait for.
        if (!_includeVideo || vl is null)
            return;

        if (!waitForVideo)
        {
            // Readiness never blocks the caller here: accept and read in the background.
            _ = Task.Run(() => AcceptAndReadVideoAsync(vl, _cts!.Token), _cts.Token);
            return;
        }

        // Await the accept with a bounded timeout so a hanging ffmpeg doesn't leave us waiting
        // forever — but surface the real ffmpeg error when the timeout fires.
        TcpClient videoClient;
        try
        {
            // Linked to _cts so StopAsync still cancels the accept, while CancelAfter adds the
            // 20-second limit.
            using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            acceptCts.CancelAfter(TimeSpan.FromSeconds(20));
            try
            {
                videoClient = await vl.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
            {
                // The filter tells a timeout apart from a stop: only when _cts itself is not
                // cancelled does the cancellation become a TimeoutException carrying ffmpeg's
                // recent stderr.
                throw new TimeoutException($"FFmpeg did not open the video socket in time. {LastErrorSummary()}");
            }

            _ = Task.Run(() => ReadVideoAsync(videoClient, vl, _cts!.Token), _cts.Token);
        }
        catch (Exception)
        {
            // On any failure, whether a timeout or a stop, this releases the listener and kills
            // ffmpeg before the exception reaches the caller.
            try { vl.Stop(); } catch { }
            await StopAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task AcceptAndReadVideoAsync(TcpListener videoListener, CancellationToken ct)
    {
        try
        {
            // No caller awaits this task, so failures here surface only through LastError, the log
            // and Faulted.
            var client = await videoListener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            await ReadVideoAsync(client, videoListener, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LastError = ex.Message;
            _logger.LogWarning(ex, "FFmpeg video accept ended: {Error}", LastErrorSummary());
            Faulted?.Invoke(LastErrorSummary());
        }
    }

    private async Task ReadVideoAsync(TcpClient client, TcpListener listener, CancellationToken ct)
    {
        try
        {
            await using var stream = client.GetStream();
            // ffmpeg's raw output has no framing, so a frame is simply the next width*height*4
            // bytes: 1280x720 gives 3,686,400. Frames stay aligned only if ffmpeg emits exactly
            // this size.
            int frameSize = _width * _height * 4;
            var buffer = new byte[frameSize];
            var sw = System.Diagnostics.Stopwatch.StartNew();

            while (!ct.IsCancellationRequested)
            {
                int filled = 0;
                while (filled < frameSize)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(filled, frameSize - filled), ct).ConfigureAwait(false);
                    // A close, whether mid-frame or between frames, ends the loop as a fault
                    // rather than a quiet stop.
                    if (read == 0) throw new EndOfStreamException("FFmpeg video socket closed");
                    filled += read;
                }

                // Fresh buffer per frame: downstream may hold references.
                var copy = new byte[frameSize];
                Buffer.BlockCopy(buffer, 0, copy, 0, frameSize);

                // Elapsed is a TimeSpan in 100 ns ticks, and dividing by TicksPerMicrosecond (10)
                // turns 1.5 s into 1,500,000. The clock starts when reading begins, not at
                // StartAsync.
                long ts = sw.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond;
                // Handlers run synchronously on this reader task, so a slow handler delays the
                // next socket read.
                VideoReceived?.Invoke(new IngestVideoFrame(copy, _width, _height, ts));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LastError = ex.Message;
            _logger.LogWarning(ex, "FFmpeg video ingest ended: {Error}", LastErrorSummary());
            Faulted?.Invoke(LastErrorSummary());
        }
        finally
        {
            try { client.Dispose(); } catch { }
            // Each listener serves a single connection and is stopped once reading ends.
            try { listener.Stop(); } catch { }
        }
    }

    private async Task ReadAudioAsync(TcpClient client, TcpListener listener, CancellationToken ct)
    {
        try
        {
            await using var stream = client.GetStream();
            int frameBytes = AudioFrameSamples * 2; // 16-bit
            var buffer = new byte[frameBytes];

            while (!ct.IsCancellationRequested)
            {
                int filled = 0;
                while (filled < frameBytes)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(filled, frameBytes - filled), ct).ConfigureAwait(false);
                    // Unlike video, end of stream ends audio quietly without raising Faulted, and
                    // any partial trailing frame is dropped.
                    if (read == 0) return;
                    filled += read;
                }

                var copy = new byte[frameBytes];
                Buffer.BlockCopy(buffer, 0, copy, 0, frameBytes);
                AudioReceived?.Invoke(new IngestAudioFrame(copy, AudioSampleRate, AudioChannels, AudioFrameSamples));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Audio errors are logged at debug level only and never raise Faulted.
            _logger.LogDebug(ex, "FFmpeg audio ingest ended");
        }
        finally
        {
            try { client.Dispose(); } catch { }
            try { listener.Stop(); } catch { }
        }
    }
    private static async Task<TcpClient?> AcceptOptionalAudioAsync(TcpListener listener, CancellationToken ct)
    {
        // Audio is optional: a failed or cancelled accept just means no audio track.
        try { return await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        catch { return null; }
    }

    private void DrainStderr(Process process)
    {
        try
        {
            // Reads until ffmpeg closes stderr, which normally happens when it exits.
            while (!process.StandardError.EndOfStream)
            {
                var line = process.StandardError.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) continue;
                lock (_stderrGate)
                {
                    _stderrTail.Add(line.Trim());
                    // Keeps only the newest 24 lines, dropping the oldest first.
                    if (_stderrTail.Count > 24) _stderrTail.RemoveAt(0);
                }
                _logger.LogDebug("ffmpeg: {Line}", line);
            }
        }
        catch { /* process gone */ }
        // StopAsync clears _process before killing, so the non-zero exit code from a kill does not
        // raise Faulted. The 2-second wait bounds how long this thread lingers if stderr closed
        // before the exit.
        if (_process is not null && process.WaitForExit(2000) && process.ExitCode != 0)
            Faulted?.Invoke(LastErrorSummary());
        _exited.TrySetResult();
    }

    /// <summary>A one-liner of ffmpeg's last words — e.g. "Connection refused".</summary>
    public string LastErrorSummary()
    {
        // Prefers ffmpeg's own words: the last three kept lines joined with " | ". With no stderr
        // at all, it falls back to LastError and then to a fixed message.
        lock (_stderrGate)
            return _stderrTail.Count == 0
                ? string.IsNullOrEmpty(LastError) ? "FFmpeg ingest stopped" : LastError
                : string.Join(" | ", _stderrTail.TakeLast(3));
    }

    public async Task StopAsync()
    {
        try { _cts?.Cancel(); } catch { }

        // Swapping _process to null first makes a repeated StopAsync skip the kill and the
        // dispose.
        var p = _process;
        _process = null;
        if (p is not null)
        {
            try
            {
                if (!p.HasExited)
                {
                    // Kills the whole process tree, then waits at most 3 seconds; a
                    // TimeoutException from WaitAsync is swallowed like any error from the kill.
                    p.Kill(entireProcessTree: true);
                    await p.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                }
            }
            catch { }
            try { p.Dispose(); } catch { }
        }
        // Completes _exited even if no process was ever started, so WaitForExitAsync callers are
        // released.
        _exited.TrySetResult();
    }

    /// <summary>Resolves once FFmpeg has exited, however it exited.</summary>
    public Task WaitForExitAsync(CancellationToken ct = default) => _exited.Task.WaitAsync(ct);

    /// <summary>
    /// Disposing just runs StopAsync, so it can follow an earlier stop without a second kill.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());

    private static string Quote(string value)
    {
        // Values already wrapped in quotes pass through unchanged; any other value has its inner
        // quotes backslash-escaped and is then wrapped, so a"b becomes "a\"b".
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            return value;
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}

/// <summary>A decoded BGRA frame from FFmpeg ingest.</summary>
public sealed record IngestVideoFrame(byte[] Bgra, int Width, int Height, long TimestampUs);
