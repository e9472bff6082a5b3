/*
 * Runs the speaker stack end to end inside an isolated network namespace: a speaker object is
 * started there, and both the HTTP client factory and the WAV stream listener are bound into that
 * namespace. The first test uses NetworkSpeakerService to discover the speaker by IP and control
 * it. It then enables a SonosSinkService sink, whose stream URL the speaker fetches from
 * ServeStreamsAsync, plays a tone through the engine to that sink and checks what the speaker
 * heard. The second test calls SonosSoapClient directly to check how a refused action is reported.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Audio;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Sonos;

namespace TelreLia.Tests.AudioNetwork;

public sealed class AudioNetSonosTests
{
    /// <summary>
    /// The id the provider is expected to report for the speaker found by IP, and the key used for
    /// every later control and sink call.
    /// </summary>
    private const string SpeakerId = "sonos:RINCON_5CAAFD0A1B2C01400";

    [AudioNetnsFact]
    public async Task A_speaker_found_by_ip_is_controlled_and_plays_the_engines_wav_stream()
    {
        using var ns = AudioNetNamespace.Create();
        await using var speaker = AudioNetSonosStandIn.Start(ns, "Foyer");
        var dir = AudioNetSupport.NewTempDir();
        // The named "sonos" client gets its primary handler from the namespace, so SOAP and
        // description requests reach the speaker started inside it.
        var (engine, players, services) = AudioNetSupport.NewPlayout(s =>
            s.AddHttpClient("sonos").ConfigurePrimaryHttpMessageHandler(ns.CreateHttpHandler));
        var http = services.GetRequiredService<IHttpClientFactory>();
        var streamPort = ns.FreeTcpPort();
        var speakers = new NetworkSpeakerService(
            [new SonosProvider(http, NullLogger<SonosProvider>.Instance)],
            $"http://127.0.0.1:{streamPort}", NullLogger<NetworkSpeakerService>.Instance);
        var sinks = new SonosSinkService(speakers, engine, http, NullLogger<SonosSinkService>.Instance);
        using var streamHost = new HttpListener();
        streamHost.Prefixes.Add($"http://127.0.0.1:{streamPort}/");
        // The listener is started through ns.Invoke so that it binds inside the namespace, where
        // the speaker can reach it.
        ns.Invoke(streamHost.Start);
        // Fire-and-forget: the loop ends on its own when streamHost.Close() in the finally block
        // makes GetContextAsync throw.
        _ = ServeStreamsAsync(streamHost, sinks, engine);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var found = await speakers.DiscoverByIpAsync("127.0.0.1", ct: cts.Token);
            Assert.NotNull(found);
            Assert.Equal((SpeakerId, "Foyer", "Sonos One", DiscoveryMethod.DirectIp),
                (found.Id, found.Name, found.ModelName, found.DiscoveredVia));

            await speakers.SetMuteAsync(SpeakerId, true, cts.Token);
            await speakers.PlayUrlAsync(SpeakerId, "http://127.0.0.1:9/walk-in.mp3",
                new NetworkSpeakerPlayOptions { Volume = 0.456f, Title = "Walk-in" }, cts.Token);
            var playing = await speakers.GetStateAsync(SpeakerId, cts.Token);
            // The requested volume of 0.456 is expected back as 0.46, so it is rounded to
            // hundredths somewhere between the request and the reported state.
            Assert.Equal((NetworkSpeakerTransport.Playing, "http://127.0.0.1:9/walk-in.mp3", "Walk-in", 0.46f, true),
                (playing.Transport, playing.CurrentUri, playing.CurrentTrackTitle, playing.Volume, playing.Muted));
            Assert.Contains("http-get:*:audio/mpeg:*", speaker.CurrentMetadata);
            await speakers.PauseAsync(SpeakerId, cts.Token);
            Assert.Equal(NetworkSpeakerTransport.Paused, (await speakers.GetStateAsync(SpeakerId, cts.Token)).Transport);

            var sink = await sinks.EnableAsync(SpeakerId, cts.Token);
            // Enabling the sink must point the speaker's transport at the sink's own stream URL.
            Assert.Equal(sink.StreamUrl, speaker.CurrentUri);
            var cue = await players.PlayAsync(new PlayRequest
            {
                FileName = AudioNetSupport.WriteTone(Path.Combine(dir, "tone.wav"), 750, 3),
                OutputSinkId = SpeakerId,
            });
            Assert.Equal(PlayerState.Playing, cue.State);
            // The tone is written at the default amplitude of 0.5, so its measured 750 Hz
            // amplitude must land within ±0.1 of that value.
            Assert.InRange(await speaker.Heard.MeasureAsync(750), 0.4, 0.6);
            // A WAV stream starts with the ASCII bytes RIFF, and bytes 24–27 of its header hold
            // the sample rate as a little-endian int, which must be 48000.
            Assert.Equal("RIFF"u8.ToArray(), speaker.StreamHeader![..4]);
            Assert.Equal(48000, BitConverter.ToInt32(speaker.StreamHeader, 24));

            await sinks.DisableAsync(SpeakerId, cts.Token);
            Assert.Equal("STOPPED", speaker.TransportState);
            Assert.False(sink.IsRunning);
        }
        finally
        {
            // The host is closed before the engine and services are disposed, so the serving loop
            // stops taking new requests first.
            streamHost.Close();
            engine.Dispose();
            await services.DisposeAsync();
            Directory.Delete(dir, true);
        }
    }

    [AudioNetnsFact]
    public async Task A_refused_action_surfaces_its_upnp_error_and_an_unknown_speaker_is_refused()
    {
        using var ns = AudioNetNamespace.Create();
        await using var speaker = AudioNetSonosStandIn.Start(ns, "Bar");
        using var http = new HttpClient(ns.CreateHttpHandler());
        var soap = new SonosSoapClient(http);
        // This service has no providers, so it has never discovered a speaker and must refuse any
        // id with KeyNotFoundException.
        var speakers = new NetworkSpeakerService([], "http://127.0.0.1:1", NullLogger<NetworkSpeakerService>.Instance);

        // Nothing was set to play, so the speaker refuses the transition.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => soap.PlayAsync("127.0.0.1", CancellationToken.None));
        // The refusal comes back as an HttpRequestException that carries both the UPnP error code
        // and status 500.
        Assert.Contains("UPnP error 701", refused.Message);
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => speakers.StopAsync(SpeakerId, CancellationToken.None));
    }

    /// <summary>The program's stream route: <c>/api/network-speakers/{id}/stream.wav</c> writes the sink's WAV stream.</summary>
    private static async Task ServeStreamsAsync(HttpListener host, SonosSinkService sinks, AudioEngine engine)
    {
        while (host.IsListening)
        {
            HttpListenerContext context;
            // After the listener is closed this call throws, and returning here is what ends the
            // loop.
            try { context = await host.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request is handled on its own task, so a long-running stream does not block
            // accepting the next request.
            _ = Task.Run(async () =>
            {
                var segments = context.Request.Url!.AbsolutePath.Split('/');
                SonosStreamSink? sink = null;
                // A path such as "/api/network-speakers/{id}/stream.wav" splits into an empty
                // first segment plus four parts, and the pattern matches exactly that shape. The
                // id is unescaped before the lookup, so a percent-encoded id still finds its sink.
                if (segments is not [_, "api", "network-speakers", var id, "stream.wav"]
                    || !sinks.TryGet(Uri.UnescapeDataString(id), out sink))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                context.Response.ContentType = "audio/wav";
                // The length of a live stream is not known up front, so the response is sent in
                // chunks.
                context.Response.SendChunked = true;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // Each stream is cut off after 15 seconds, and exceptions from the write end it
                // quietly.
                try { await sink!.WriteWavStreamAsync(context.Response.OutputStream, engine, cts.Token); }
                catch (Exception) { }
                // Closing can also throw once the client has gone away, so it is guarded
                // separately.
                try { context.Response.Close(); } catch (Exception) { }
            });
        }
    }
}
