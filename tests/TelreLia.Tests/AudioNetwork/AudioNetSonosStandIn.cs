// Stands in for a Sonos player (the hardware can't be had): its UPnP device description and the
// AVTransport / RenderingControl SOAP services on 127.0.0.1:1400, an answer to SSDP M-SEARCH, and a
// player that pulls the 16-bit stereo WAV stream it is pointed at. It runs inside the test's network namespace.
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace TelreLia.Tests.AudioNetwork;

internal sealed class AudioNetSonosStandIn : IAsyncDisposable
{
    public const string Udn = "uuid:RINCON_5CAAFD0A1B2C01400";
    private const string DeviceType = "urn:schemas-upnp-org:device:ZonePlayer:1";

    private readonly HttpListener _http = new();
    private readonly UdpClient _ssdp;
    private readonly HttpClient _fetch;
    private readonly CancellationTokenSource _cts = new();
    private readonly string _room;
    private readonly object _lock = new();
    private CancellationTokenSource? _playback;

    public string TransportState { get; private set; } = "STOPPED";
    public string CurrentUri { get; private set; } = "";
    public string CurrentMetadata { get; private set; } = "";
    private int _volume = 20;
    private bool _muted;

    /// <summary>WAV header of the stream being played, once it arrived.</summary>
    public byte[]? StreamHeader { get; private set; }

    /// <summary>Left channel of the stream being played.</summary>
    public AudioNetToneProbe Heard { get; } = new(1);

    private AudioNetSonosStandIn(AudioNetNamespace ns, string room)
    {
        _room = room;
        _fetch = new HttpClient(ns.CreateHttpHandler());
        _http.Prefixes.Add("http://127.0.0.1:1400/");
        ns.Invoke(_http.Start);
        _ssdp = ns.Invoke(() =>
        {
            var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
            udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
            return udp;
        });
        _ = Task.Run(ServeHttpAsync);
        _ = Task.Run(AnswerSearchesAsync);
    }

    /// <summary>Starts a speaker called <paramref name="room"/> inside <paramref name="ns"/>.</summary>
    public static AudioNetSonosStandIn Start(AudioNetNamespace ns, string room) => new(ns, room);

    private async Task AnswerSearchesAsync()
    {
        while (true)
        {
            UdpReceiveResult request;
            try { request = await _ssdp.ReceiveAsync(_cts.Token); }
            catch (Exception) { return; }
            var text = Encoding.ASCII.GetString(request.Buffer);
            if (!text.StartsWith("M-SEARCH", StringComparison.Ordinal)
                || !(text.Contains("ST: " + DeviceType) || text.Contains("ST: ssdp:all"))) continue;
            await _ssdp.SendAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nEXT:\r\n" +
                "LOCATION: http://127.0.0.1:1400/xml/device_description.xml\r\n" +
                $"ST: {DeviceType}\r\nUSN: {Udn}::{DeviceType}\r\n\r\n"), request.RemoteEndPoint);
        }
    }

    private async Task ServeHttpAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            try { await HandleAsync(context); }
            catch (Exception) { context.Response.Abort(); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        if (path == "/xml/device_description.xml")
        {
            await RespondAsync(context, 200, "<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
                $"<deviceType>{DeviceType}</deviceType><friendlyName>127.0.0.1 - Sonos One</friendlyName>" +
                $"<manufacturer>Sonos, Inc.</manufacturer><modelName>Sonos One</modelName><UDN>{Udn}</UDN>" +
                $"<roomName>{SecurityElement.Escape(_room)}</roomName></device></root>");
            return;
        }
        if (path is not ("/MediaRenderer/AVTransport/Control" or "/MediaRenderer/RenderingControl/Control"))
        {
            await RespondAsync(context, 404, "");
            return;
        }

        using var reader = new StreamReader(context.Request.InputStream);
        var call = XDocument.Parse(await reader.ReadToEndAsync())
            .Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        var action = call.Name.LocalName;
        var (error, output) = Perform(action, name => call.Elements().First(e => e.Name.LocalName == name).Value);
        var body = error != 0
            ? "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError " +
              $"xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{error}</errorCode></UPnPError></detail></s:Fault>"
            : $"<u:{action}Response xmlns:u=\"{call.Name.NamespaceName}\">" +
              string.Concat(output.Select(kv => $"<{kv.Key}>{SecurityElement.Escape(kv.Value)}</{kv.Key}>")) +
              $"</u:{action}Response>";
        await RespondAsync(context, error != 0 ? 500 : 200,
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + body + "</s:Body></s:Envelope>");
    }

    /// <summary>Carries out one SOAP action: a UPnP error code (0 for none) and the output arguments.</summary>
    private (int Error, Dictionary<string, string> Output) Perform(string action, Func<string, string> arg)
    {
        var none = new Dictionary<string, string>();
        lock (_lock)
        {
            switch (action)
            {
                case "SetAVTransportURI":
                    StopPlayback("STOPPED");
                    CurrentUri = arg("CurrentURI");
                    CurrentMetadata = arg("CurrentURIMetaData");
                    return (0, none);
                case "Play":
                    // Nothing to play: the transition is not available.
                    if (CurrentUri.Length == 0) return (701, none);
                    if (TransportState != "PLAYING") StartPlayback();
                    return (0, none);
                case "Pause":
                    if (TransportState != "PLAYING") return (701, none);
                    StopPlayback("PAUSED_PLAYBACK");
                    return (0, none);
                case "Stop":
                    StopPlayback("STOPPED");
                    return (0, none);
                case "GetTransportInfo":
                    return (0, new() { ["CurrentTransportState"] = TransportState, ["CurrentTransportStatus"] = "OK" });
                case "GetPositionInfo":
                    return (0, new()
                    {
                        ["Track"] = "1", ["TrackDuration"] = "NOT_IMPLEMENTED", ["TrackMetaData"] = CurrentMetadata,
                        ["TrackURI"] = CurrentUri, ["RelTime"] = "NOT_IMPLEMENTED",
                    });
                case "GetVolume":
                    return (0, new() { ["CurrentVolume"] = _volume.ToString() });
                case "SetVolume":
                    if (!int.TryParse(arg("DesiredVolume"), out var volume) || volume is < 0 or > 100) return (402, none);
                    _volume = volume;
                    return (0, none);
                case "GetMute":
                    return (0, new() { ["CurrentMute"] = _muted ? "1" : "0" });
                case "SetMute":
                    _muted = arg("DesiredMute") == "1";
                    return (0, none);
                default:
                    return (401, none);
            }
        }
    }

    private void StartPlayback()
    {
        TransportState = "PLAYING";
        var cts = _playback = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var uri = CurrentUri;
        _ = Task.Run(async () =>
        {
            try
            {
                using var response = await _fetch.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
                var header = new byte[44];
                await stream.ReadExactlyAsync(header, cts.Token);
                StreamHeader = header;
                var frame = new byte[4];
                while (true)
                {
                    await stream.ReadExactlyAsync(frame, cts.Token);
                    Heard.OnSamples([BitConverter.ToInt16(frame, 0) / 32768f], 1);
                }
            }
            catch (Exception)
            {
                // The stream ended, failed or was stopped.
            }
        });
    }

    private void StopPlayback(string state)
    {
        TransportState = state;
        _playback?.Cancel();
        _playback = null;
    }

    private static async Task RespondAsync(HttpListenerContext context, int status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=\"utf-8\"";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync();
        _ssdp.Dispose();
        _http.Close();
        _fetch.Dispose();
    }
}
