/*
 * Builds SOAP envelopes for AVTransport and RenderingControl actions, posts them to a player and
 * pulls values out of the reply. Each public method passes an action name and its argument XML to
 * InvokeAsync. InvokeAsync picks the URL through BaseUrl, sets the SOAPACTION header and turns a
 * failed status into an HttpRequestException that names any UPnP errorCode found in the fault
 * body. Values are read from the reply by element local name, taking the first match anywhere in
 * the document.
 */
using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>
/// UPnP SOAP calls to a Sonos player's AVTransport and RenderingControl services. The address
/// is the speaker's IP (port 1400 is added) or an explicit <c>host:port</c>.
/// </summary>
public sealed class SonosSoapClient
{
    /// <summary>
    /// Added only when the address has no colon; see BaseUrl.
    /// </summary>
    public const int DefaultPort = 1400;
    private const string AvTransport = "urn:schemas-upnp-org:service:AVTransport:1";
    private const string RenderingControl = "urn:schemas-upnp-org:service:RenderingControl:1";
    private const string AvTransportPath = "/MediaRenderer/AVTransport/Control";
    private const string RenderingControlPath = "/MediaRenderer/RenderingControl/Control";

    private readonly HttpClient _http;

    public SonosSoapClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Transport state as Sonos reports it (PLAYING, PAUSED_PLAYBACK, STOPPED, TRANSITIONING).</summary>
    public sealed record TransportInfo(string? State);

    /// <summary>Current track as Sonos reports it; times are <c>H:MM:SS</c> text.</summary>
    public sealed record PositionInfo(string? Track, string? Position, string? Duration, string? TrackUri);

    public async Task<TransportInfo> GetTransportInfoAsync(string ip, CancellationToken ct)
    {
        var doc = await InvokeAsync(ip, AvTransportPath, AvTransport, "GetTransportInfo", "<InstanceID>0</InstanceID>", ct);
        return new TransportInfo(Value(doc, "CurrentTransportState"));
    }

    public async Task<PositionInfo> GetPositionInfoAsync(string ip, CancellationToken ct)
    {
        var doc = await InvokeAsync(ip, AvTransportPath, AvTransport, "GetPositionInfo", "<InstanceID>0</InstanceID>", ct);
        // The title is the dc:title from the track's DIDL-Lite metadata when that parses.
        // Otherwise it falls back to the plain Track value.
        return new PositionInfo(
            TitleFromMetadata(Value(doc, "TrackMetaData")) ?? Value(doc, "Track"),
            Value(doc, "RelTime"),
            Value(doc, "TrackDuration"),
            Value(doc, "TrackURI"));
    }

    /// <summary>Master volume, 0..100.</summary>
    public async Task<int> GetVolumeAsync(string ip, CancellationToken ct)
    {
        var doc = await InvokeAsync(ip, RenderingControlPath, RenderingControl, "GetVolume",
            "<InstanceID>0</InstanceID><Channel>Master</Channel>", ct);
        // A missing or non-numeric CurrentVolume yields 0 rather than an error.
        return int.TryParse(Value(doc, "CurrentVolume"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    public async Task<bool> GetMuteAsync(string ip, CancellationToken ct)
    {
        var doc = await InvokeAsync(ip, RenderingControlPath, RenderingControl, "GetMute",
            "<InstanceID>0</InstanceID><Channel>Master</Channel>", ct);
        // Only the exact text "1" counts as muted; a missing element reads as unmuted.
        return Value(doc, "CurrentMute") == "1";
    }

    /// <summary>Sets the master volume, 0..100.</summary>
    public Task SetVolumeAsync(string ip, int volume, CancellationToken ct)
        => InvokeAsync(ip, RenderingControlPath, RenderingControl, "SetVolume",
            $"<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredVolume>{Math.Clamp(volume, 0, 100)}</DesiredVolume>", ct);

    public Task SetMuteAsync(string ip, bool mute, CancellationToken ct)
        => InvokeAsync(ip, RenderingControlPath, RenderingControl, "SetMute",
            $"<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredMute>{(mute ? 1 : 0)}</DesiredMute>", ct);

    /// <summary>Points the player at <paramref name="uri"/>, with DIDL-Lite metadata carrying the title and MIME type.</summary>
    public Task SetAVTransportUriAsync(string ip, string uri, string title, CancellationToken ct, string mimeType = "audio/wav")
    {
        // Title, MIME type and URI are escaped inside the DIDL-Lite item. The whole DIDL is
        // escaped again below because it travels as text inside CurrentURIMetaData. So an "&" in
        // the title becomes "&amp;" in the DIDL and "&amp;amp;" in the envelope.
        var didl =
            "<DIDL-Lite xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" " +
            "xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\">" +
            "<item id=\"1\" parentID=\"0\" restricted=\"1\">" +
            $"<dc:title>{SecurityElement.Escape(title)}</dc:title>" +
            "<upnp:class>object.item.audioItem.musicTrack</upnp:class>" +
            $"<res protocolInfo=\"http-get:*:{SecurityElement.Escape(mimeType)}:*\">{SecurityElement.Escape(uri)}</res>" +
            "</item></DIDL-Lite>";
        return InvokeAsync(ip, AvTransportPath, AvTransport, "SetAVTransportURI",
            $"<InstanceID>0</InstanceID><CurrentURI>{SecurityElement.Escape(uri)}</CurrentURI>" +
            $"<CurrentURIMetaData>{SecurityElement.Escape(didl)}</CurrentURIMetaData>", ct);
    }

    public Task PlayAsync(string ip, CancellationToken ct)
        => InvokeAsync(ip, AvTransportPath, AvTransport, "Play", "<InstanceID>0</InstanceID><Speed>1</Speed>", ct);

    public Task StopAsync(string ip, CancellationToken ct)
        => InvokeAsync(ip, AvTransportPath, AvTransport, "Stop", "<InstanceID>0</InstanceID>", ct);

    public Task PauseAsync(string ip, CancellationToken ct)
        => InvokeAsync(ip, AvTransportPath, AvTransport, "Pause", "<InstanceID>0</InstanceID>", ct);

    /// <summary>Base URL of the speaker: <c>http://ip:1400</c>, or the given <c>host:port</c>.</summary>
    public static string BaseUrl(string ip) => ip.Contains(':') ? $"http://{ip}" : $"http://{ip}:{DefaultPort}";

    private async Task<XDocument> InvokeAsync(string ip, string path, string service, string action, string arguments, CancellationToken ct)
    {
        var envelope =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            $"<s:Body><u:{action} xmlns:u=\"{service}\">{arguments}</u:{action}></s:Body></s:Envelope>";
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl(ip) + path)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "text/xml"),
        };
        // The value is the quoted service URN and action joined by "#", for example
        // "urn:schemas-upnp-org:service:AVTransport:1#Play".
        request.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{service}#{action}\"");

        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so that a fault reply can be searched for its
        // UPnP errorCode.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The errorCode is included only when the fault body parses as XML and contains that
            // element; otherwise the message carries just the HTTP status.
            var code = TryParse(body) is { } fault ? Value(fault, "errorCode") : null;
            throw new HttpRequestException(
                $"Sonos {action} failed: HTTP {(int)response.StatusCode}{(code is null ? "" : $", UPnP error {code}")}",
                null, response.StatusCode);
        }

        // A successful reply that is not XML throws FormatException instead of handing callers a
        // null document.
        return TryParse(body) ?? throw new FormatException($"Sonos {action} returned a body that is not XML.");
    }

    private static XDocument? TryParse(string xml)
    {
        try { return XDocument.Parse(xml); }
        catch (System.Xml.XmlException) { return null; }
    }

    /// <summary>
    /// Matches on local name only, so namespace prefixes in the reply do not matter; returns null
    /// when the element is absent.
    /// </summary>
    private static string? Value(XDocument doc, string localName)
        => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    private static string? TitleFromMetadata(string? didl)
    {
        // Blank metadata or the literal NOT_IMPLEMENTED yields null so the caller falls back to
        // Track. Metadata that fails to parse also yields null.
        if (string.IsNullOrWhiteSpace(didl) || didl == "NOT_IMPLEMENTED") return null;
        var doc = TryParse(didl);
        return doc is null ? null : Value(doc, "title");
    }
}
