using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelreLia.Tests.Media;

/// <summary>Serves one solid-colour HTML page on 127.0.0.1 and records the request paths.</summary>
internal sealed class MediaTestPage : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;
    private readonly string _html;

    public MediaTestPage(string cssColour)
    {
        _html = "<!doctype html><html><head><style>html,body{margin:0;height:100%;background:" + cssColour +
                "}</style></head><body></body></html>";
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public List<string> Requests { get; } = [];
    public string Url => $"http://127.0.0.1:{Port}/";

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            lock (Requests) Requests.Add(ctx.Request.RawUrl ?? "");
            var body = Encoding.UTF8.GetBytes(ctx.Request.Url!.AbsolutePath == "/favicon.ico" ? "" : _html);
            ctx.Response.ContentType = "text/html";
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        try { await _loop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }
}
