using System.Net.Http;
using MoonSharp.Interpreter;

namespace TelreLia.Scripting.Runtime;

/// <summary>
/// Controlled HTTP for instances. One shared <see cref="HttpClient"/> (connection
/// pooling + DNS caching) with a handler-level timeout. Primary API is
/// request-style (`plugin.http{...}` with `on_done`) because request/response is
/// the natural shape for a scripted device, not fire-and-forget; `.get`/`.post`
/// are sugar over it.
///
/// Deadline crediting: the watchdog bounds WALL time the instance spends in its
/// handler, so a blocking request credits its real duration back via
/// <see cref="LuaInstanceRuntime.CreditDeadline"/>.
/// </summary>
internal static class LuaHttp
{
    public const int DefaultTimeoutMs = 3000;
    public const int MaxTimeoutMs = 10000;
    public const int MaxResponseBytes = 1 * 1024 * 1024;

    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AllowAutoRedirect = true,
    })
    {
        // The client timeout sits one second above the largest per-request timeout, so the
        // per-request token always fires first and the failure reads as a timeout of the requested
        // length.
        Timeout = TimeSpan.FromMilliseconds(MaxTimeoutMs + 1000),
    };

    public static DynValue Execute(LuaInstanceRuntime runtime, Script script, Table opts, Closure? onDone)
    {
        var url = opts.Get("url").CastToString()
            ?? throw new ScriptRuntimeException("plugin.http: opts.url is required");
        var method = opts.Get("method").CastToString() ?? "GET";
        var body = opts.Get("body").CastToString();
        // Clamped to 1..10000 ms; a missing or non-numeric value gives 3000, and a fractional one
        // is truncated by the cast.
        var timeoutMs = (int)Math.Clamp(opts.Get("timeout_ms").CastToNumber() ?? DefaultTimeoutMs, 1, MaxTimeoutMs);
        var headers = opts.Get("headers").Type == DataType.Table
            ? LuaMarshal.TableToDictionary(opts.Get("headers").Table!) : null;

        // An explicit callback argument wins over opts.on_done.
        if (onDone is null && opts.Get("on_done").Type == DataType.Function)
        {
            onDone = opts.Get("on_done").Function;
        }

        // Every Begin is paired with exactly one End: in the continuation for async mode, in the
        // finally block for sync mode.
        runtime.BeginHttpRequest();

        // Async mode: fire and forget; callback re-enters via the main thread.
        if (onDone is not null)
        {
            _ = SendAsync(url, method, body, headers, timeoutMs).ContinueWith(t =>
            {
                // Runs on a pool thread, so the result is handed to the script only through
                // PostClosure, never by calling the closure here.
                runtime.EndHttpRequest();
                var res = t.IsCompletedSuccessfully
                    ? t.Result
                    : HttpResult.Failure(t.Exception?.GetBaseException().Message ?? "request failed");
                runtime.PostClosure("http on_done", onDone, new object?[] { res.ToLuaValue() });
            }, TaskScheduler.Default);
            return DynValue.Nil;
        }

        // Sync mode: block the VM (stopwatched), credit the deadline by what we
        // actually waited — never a fixed constant.
        var start = Environment.TickCount64;
        HttpResult result;
        try
        {
            result = SendAsync(url, method, body, headers, timeoutMs).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            result = HttpResult.Failure(ex.GetBaseException().Message);
        }
        finally
        {
            runtime.EndHttpRequest();
        }
        // Credits the real elapsed wait, including failed and timed-out requests; e.g. a request
        // that took 2400 ms credits 2400 ms.
        runtime.CreditDeadline(Environment.TickCount64 - start);
        return LuaMarshal.ToDynValue(script, result.ToLuaValue());
    }

    private static async Task<HttpResult> SendAsync(
        string url, string method, string? body,
        Dictionary<string, object?>? headers, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url);
            if (body is not null)
            {
                request.Content = new ByteArrayContent(LuaMarshal.LuaStringToBytes(body));
            }
            if (headers is not null)
            {
                foreach (var (k, v) in headers)
                {
                    // Content headers (Content-Type) need the content to exist
                    // first; try request headers, then content headers.
                    var sv = v?.ToString();
                    // Null header values are skipped; a header refused at request level falls back
                    // to the content headers, and is dropped when there is no body.
                    if (sv is not null && !request.Headers.TryAddWithoutValidation(k, sv))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(k, sv);
                    }
                }
            }

            // ResponseHeadersRead lets the body be streamed and capped below instead of being
            // buffered whole first.
            using var response = await Client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);

            // Bounded body read — the interpreter copies the string anyway, but
            // capping a marshaled handler argument that large is still wrong.
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
            {
                // Checked before writing, so the buffer never holds more than 1 MiB; an oversized
                // response yields only an error, with no status or partial body.
                if (ms.Length + read > MaxResponseBytes)
                {
                    return HttpResult.Failure($"response exceeded the {MaxResponseBytes / 1024} KB cap");
                }
                ms.Write(buffer, 0, read);
            }

            var headerMap = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (k, vs) in response.Headers)
            {
                headerMap[k] = string.Join(", ", vs);
            }
            // Content headers are written after response headers, so a name present in both keeps
            // the content value; lookups ignore case.
            foreach (var (k, vs) in response.Content.Headers)
            {
                headerMap[k] = string.Join(", ", vs);
            }

            return new HttpResult((int)response.StatusCode,
                LuaMarshal.BytesToLuaString(ms.GetBuffer().AsSpan(0, (int)ms.Length)),
                headerMap, null);
        }
        catch (OperationCanceledException)
        {
            // Also covers the client-level timeout, which surfaces as a cancellation and is
            // reported with the requested length.
            return HttpResult.Failure($"request timed out after {timeoutMs} ms");
        }
        catch (Exception ex)
        {
            return HttpResult.Failure(ex.GetBaseException().Message);
        }
    }

    private sealed record HttpResult(int? Status, string? Body, Dictionary<string, object?>? Headers, string? Error)
    {
        /// <summary>
        /// Status, body and headers are all null on failure, so a script tells success from failure
        /// by which of status and error is set.
        /// </summary>
        public static HttpResult Failure(string error) => new(null, null, null, error);

        /// <summary>`{ status=, body=, headers={...}, error= }` — exactly one of status/error.</summary>
        public Dictionary<string, object?> ToLuaValue() => new()
        {
            ["status"] = (double?)Status,
            ["body"] = Body,
            ["headers"] = Headers,
            ["error"] = Error,
        };
    }
}
