/*
 * Controls Sonos speakers over the network. Speakers are found either by an SSDP search for
 * ZonePlayer devices, fetching each responder's description XML, or by probing one known IP
 * directly. Both paths build the same kind of speaker record: the id comes from MakeStableId, and
 * the name is the room name, or the friendly name when that is null. State reads and playback
 * commands each build a SOAP client on a "sonos" HTTP client from the factory. Volumes go from the
 * caller's 0–1 float to the speaker's 0–100 integer and back again. The class keeps no state of
 * its own between calls.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>
/// Sonos-speaker implementation of <see cref="INetworkSpeakerProvider"/>.
/// </summary>
public sealed class SonosProvider : INetworkSpeakerProvider
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<SonosProvider> _logger;

    public SonosProvider(IHttpClientFactory httpFactory, ILogger<SonosProvider> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public string ProviderType => "sonos";

    /// <summary>
    /// Returns an empty list rather than throwing when the SSDP search fails or no device answers.
    /// A device whose description cannot be fetched or parsed is logged at debug level and skipped,
    /// so the other devices are still returned.
    /// </summary>
    public async Task<IReadOnlyList<NetworkSpeaker>> DiscoverAsync(CancellationToken ct)
    {
        var results = new List<NetworkSpeaker>();
        IReadOnlyList<Uri> locations;
        try
        {
            locations = await SsdpDiscovery.SearchAsync(
                TimeSpan.FromSeconds(3),
                "urn:schemas-upnp-org:device:ZonePlayer:1",
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sonos SSDP discovery failed");
            return results;
        }

        if (locations.Count == 0)
        {
            _logger.LogInformation("Sonos SSDP discovery: no devices responded");
            return results;
        }

        var http = _httpFactory.CreateClient("sonos");
        // This 3-second timeout applies to each descriptor fetch in the loop below.
        http.Timeout = TimeSpan.FromSeconds(3);

        foreach (var location in locations)
        {
            // If cancellation happens during GetStringAsync, the catch below swallows it. This
            // check is what then ends the loop when the next device comes up.
            ct.ThrowIfCancellationRequested();
            try
            {
                var xml = await http.GetStringAsync(location, ct);
                var descriptor = SonosDescriptorParser.Parse(xml);
                if (descriptor is null) continue; // not actually a Sonos response

                // The IP address is the host of the SSDP location URL, so later SOAP calls go to
                // the address that answered the search.
                var speaker = new NetworkSpeaker
                {
                    Id = MakeStableId(descriptor.Udn),
                    ProviderType = ProviderType,
                    Name = descriptor.RoomName ?? descriptor.FriendlyName,
                    IpAddress = location.Host,
                    ModelName = descriptor.ModelName,
                    IsGroupCoordinator = true, // simplification: group topology is not read
                    DiscoveredVia = DiscoveryMethod.Ssdp,
                };
                results.Add(speaker);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to fetch / parse Sonos descriptor at {Url}", location);
            }
        }

        return results;
    }

    public async Task<NetworkSpeakerState> GetStateAsync(NetworkSpeaker speaker, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("sonos");
        var soap = new SonosSoapClient(http);
        try
        {
            // All four requests start before any is awaited, so they run at the same time. Reading
            // .Result after WhenAll does not block, because every task has already completed. If
            // any request fails, the whole state falls back to Unknown with only the Id set.
            var transportTask = soap.GetTransportInfoAsync(speaker.IpAddress, ct);
            var positionTask = soap.GetPositionInfoAsync(speaker.IpAddress, ct);
            var volumeTask = soap.GetVolumeAsync(speaker.IpAddress, ct);
            var muteTask = soap.GetMuteAsync(speaker.IpAddress, ct);
            await Task.WhenAll(transportTask, positionTask, volumeTask, muteTask);

            return new NetworkSpeakerState
            {
                Id = speaker.Id,
                Transport = MapTransport(transportTask.Result.State),
                CurrentUri = positionTask.Result.TrackUri,
                CurrentTrackTitle = positionTask.Result.Track,
                PositionMs = ParseSonosTime(positionTask.Result.Position),
                DurationMs = ParseSonosTime(positionTask.Result.Duration),
                Volume = volumeTask.Result / 100f,
                Muted = muteTask.Result,
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Sonos state read failed for {Id}", speaker.Id);
            return new NetworkSpeakerState { Id = speaker.Id, Transport = NetworkSpeakerTransport.Unknown };
        }
    }

    public async Task PlayUrlAsync(NetworkSpeaker speaker, string audioUrl, NetworkSpeakerPlayOptions options, CancellationToken ct)
    {
        var soap = new SonosSoapClient(_httpFactory.CreateClient("sonos"));

        // The volume is set before the URI and Play, so playback starts at the requested level. A
        // null volume leaves the speaker's current level as it is.
        if (options.Volume is not null)
            await soap.SetVolumeAsync(speaker.IpAddress, ClampVolume(options.Volume.Value), ct);

        // Sonos accepts the audio URL directly in AVTransport.SetAVTransportURI.
        var mimeType = InferMimeType(audioUrl);

        // The title falls back to "TelreLia" when the options carry none.
        await soap.SetAVTransportUriAsync(speaker.IpAddress, audioUrl, options.Title ?? "TelreLia", ct, mimeType);
        await soap.PlayAsync(speaker.IpAddress, ct);
    }

    /// <summary>
    /// Best-effort MIME-type guess from the URL path extension so Sonos knows what
    /// decoder to fire up. The endpoint path is just used for routing on our side.
    /// </summary>
    private static string InferMimeType(string url)
    {
        // The query string is cut off and the path lowercased before matching. For example,
        // "…/Song.MP3?t=1" gives "audio/mpeg", and any extension not listed falls through to
        // "audio/wav".
        var path = url.Split('?')[0].ToLowerInvariant();
        if (path.EndsWith(".mp3"))                    return "audio/mpeg";
        if (path.EndsWith(".flac"))                   return "audio/flac";
        if (path.EndsWith(".ogg"))                    return "audio/ogg";
        if (path.EndsWith(".aac") || path.EndsWith(".m4a")) return "audio/aac";
        return "audio/wav"; // default for /network-speakers/{id}/stream.wav
    }

    public Task StopAsync(NetworkSpeaker speaker, CancellationToken ct)
        => new SonosSoapClient(_httpFactory.CreateClient("sonos")).StopAsync(speaker.IpAddress, ct);

    public Task PauseAsync(NetworkSpeaker speaker, CancellationToken ct)
        => new SonosSoapClient(_httpFactory.CreateClient("sonos")).PauseAsync(speaker.IpAddress, ct);

    /// <summary>
    /// Resuming is the same Play action that starts playback.
    /// </summary>
    public Task ResumeAsync(NetworkSpeaker speaker, CancellationToken ct)
        => new SonosSoapClient(_httpFactory.CreateClient("sonos")).PlayAsync(speaker.IpAddress, ct);

    public Task SetVolumeAsync(NetworkSpeaker speaker, float volume, CancellationToken ct)
        => new SonosSoapClient(_httpFactory.CreateClient("sonos")).SetVolumeAsync(speaker.IpAddress, ClampVolume(volume), ct);

    public Task SetMuteAsync(NetworkSpeaker speaker, bool mute, CancellationToken ct)
        => new SonosSoapClient(_httpFactory.CreateClient("sonos")).SetMuteAsync(speaker.IpAddress, mute, ct);

    /// <summary>
    /// Returns null for non-Sonos XML and for any exception, which includes timeouts, unreachable
    /// hosts and cancellation. Callers therefore cannot tell these cases apart. Each probe allows 5
    /// seconds.
    /// </summary>
    public async Task<NetworkSpeaker?> DiscoverByIpAsync(string ip, int port = SonosSoapClient.DefaultPort, DiscoveryMethod discoveredVia = DiscoveryMethod.DirectIp, CancellationToken ct = default)
    {
        var url = $"http://{ip}:{port}/xml/device_description.xml";
        try
        {
            var http = _httpFactory.CreateClient("sonos");
            http.Timeout = TimeSpan.FromSeconds(5);
            var xml = await http.GetStringAsync(url, ct);
            var descriptor = SonosDescriptorParser.Parse(xml);
            if (descriptor is null)
            {
                _logger.LogDebug("Direct-IP Sonos discovery: {Url} returned non-Sonos XML", url);
                return null;
            }
            return new NetworkSpeaker
            {
                Id = MakeStableId(descriptor.Udn),
                ProviderType = ProviderType,
                Name = descriptor.RoomName ?? descriptor.FriendlyName,
                IpAddress = ip,
                ModelName = descriptor.ModelName,
                IsGroupCoordinator = true,
                DiscoveredVia = discoveredVia,
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Direct-IP Sonos discovery failed for {Url}", url);
            return null;
        }
    }

    /// <summary>
    /// Trim the typical Sonos UDN down to a stable URL-safe id. UDNs come as
    /// <c>uuid:RINCON_000000000000001400</c> which contains a colon and a
    /// <c>_</c> — fine for an opaque id but we strip the "uuid:" prefix to keep
    /// things tidy in URL paths and log messages.
    /// </summary>
    public static string MakeStableId(string udn)
    {
        // The "uuid:" prefix is matched case-insensitively. For example, "uuid:ABC" and "ABC" both
        // become "sonos:ABC". Because both discovery paths use this method, a speaker found by
        // SSDP and by direct IP gets the same id.
        var stem = udn.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase)
            ? udn["uuid:".Length..]
            : udn;
        return "sonos:" + stem;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. A null or unrecognised state maps to Unknown.
    /// </summary>
    public static NetworkSpeakerTransport MapTransport(string? sonosState) => sonosState switch
    {
        "PLAYING"           => NetworkSpeakerTransport.Playing,
        "PAUSED_PLAYBACK"   => NetworkSpeakerTransport.Paused,
        "STOPPED"           => NetworkSpeakerTransport.Stopped,
        "TRANSITIONING"     => NetworkSpeakerTransport.Transitioning,
        _                   => NetworkSpeakerTransport.Unknown,
    };

    /// <summary>
    /// Sonos returns times as <c>HH:MM:SS</c>; <c>NOT_IMPLEMENTED</c> for streams.
    /// </summary>
    public static TimeSpan? ParseSonosTime(string? value)
    {
        // Blank and "NOT_IMPLEMENTED" give null, and so does any text TimeSpan.TryParse rejects,
        // so a bad value never throws. For example, "0:03:25" parses to 3 minutes 25 seconds.
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (value == "NOT_IMPLEMENTED") return null;
        return TimeSpan.TryParse(value, out var ts) ? ts : null;
    }

    /// <summary>
    /// The float is scaled, rounded and clamped. For example, 0.456 gives 46, 1.5 gives 100, and
    /// -0.2 gives 0.
    /// </summary>
    private static int ClampVolume(float v) => Math.Clamp((int)Math.Round(v * 100f), 0, 100);
}
