/*
 * Starts the built program as its own process inside a test network namespace and drives it over
 * HTTP through a handler from that namespace. Each test takes three free TCP ports (HTTP, gRPC,
 * OSC) and a temporary data directory, launches the program through StartProgram on the
 * namespace's thread via ns.Invoke, and polls the health endpoint until it answers; finally kills
 * the process tree and deletes the directory. The first test covers SSDP discovery of a speaker,
 * playing a library file on it by URL, and making the speaker an output sink fed with the
 * program's mix; the second covers the SDP served for each transmit stream of an ST 2110 endpoint.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TelreLia.Io.Audio;
using TelreLia.Io.Audio.Smpte2110;
using TelreLia.Tests.Audio;
using TelreLia.Tests.Start;

namespace TelreLia.Tests.AudioNetwork;

/// <summary>
/// Network speakers through the started program. The speaker stand-in answers SSDP on a multicast
/// group and pulls the program's streams, so the program runs as its own process inside the test's
/// network namespace (a process started from the namespace's thread lives in it).
/// </summary>
[Collection(nameof(AudioNetSonosPortCollection))]
public sealed class AudioNetProgramTests
{
    /// <summary>
    /// The id the scan must report for the speaker started in the test; the sink stream URL carries
    /// it escaped.
    /// </summary>
    private const string SpeakerId = "sonos:RINCON_5CAAFD0A1B2C01400";

    [AudioNetnsFact]
    public async Task The_program_discovers_the_speaker_plays_a_library_file_on_it_and_streams_its_mix_to_it()
    {
        using var ns = AudioNetNamespace.Create();
        await using var speaker = AudioNetSonosStandIn.Start(ns, "Foyer");
        var dir = AudioNetSupport.NewTempDir();
        // All three ports come from the namespace, so the program can bind them there.
        var (port, grpc, osc) = (ns.FreeTcpPort(), ns.FreeTcpPort(), ns.FreeTcpPort());
        using var program = ns.Invoke(() => StartProgram(dir, port, grpc, osc));
        // The client's handler comes from the namespace, so its connections reach the program
        // running inside it.
        using var http = new HttpClient(ns.CreateHttpHandler()) { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            await WaitStartedAsync(http);

            // The scan must find exactly one speaker; discoveredVia is compared as the
            // DiscoveryMethod value's integer.
            using var scan = await http.PostAsync("/api/network-speakers/scan", null);
            var found = Assert.Single((await scan.Content.ReadFromJsonAsync<List<JsonElement>>())!);
            Assert.Equal((SpeakerId, "Foyer", "127.0.0.1", (int)DiscoveryMethod.Ssdp), (found.GetProperty("id").GetString(),
                found.GetProperty("name").GetString(), found.GetProperty("ipAddress").GetString(), found.GetProperty("discoveredVia").GetInt32()));

            var fileId = await UploadAsync(http, AudioNetSupport.WriteTone(Path.Combine(dir, "tone.wav"), 750, 4));
            using var play = await http.PostAsJsonAsync($"/api/network-speakers/{SpeakerId}/play", new { audioFileId = fileId, volume = 0.3, title = "Tone" });
            Assert.True(play.IsSuccessStatusCode, await play.Content.ReadAsStringAsync());
            // Play hands the speaker a URL to the library file's stream endpoint on the program's
            // HTTP port, which the speaker then pulls.
            Assert.Equal($"http://127.0.0.1:{port}/api/v1/audio/library/{fileId}/stream", speaker.CurrentUri);
            // The level measured at 750 Hz confirms the tone itself arrived, not just a URL.
            Assert.InRange(await speaker.Heard.MeasureAsync(750), 0.4, 0.6);
            var state = await http.GetFromJsonAsync<JsonElement>($"/api/network-speakers/{SpeakerId}/state");
            // The volume reported back is the 0.3 sent with the play request.
            Assert.Equal((2, 0.3), (state.GetProperty("transport").GetInt32(), state.GetProperty("volume").GetDouble()));

            // Making the speaker a sink points it at a WAV mix stream; the id is escaped in that
            // URL with Uri.EscapeDataString because it contains a colon.
            using var sinkOn = await http.PostAsync($"/api/network-speakers/{SpeakerId}/sink", null);
            var sink = await sinkOn.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal($"http://127.0.0.1:{port}/api/network-speakers/{Uri.EscapeDataString(SpeakerId)}/stream.wav", sink.GetProperty("streamUrl").GetString());
            Assert.Equal(sink.GetProperty("streamUrl").GetString(), speaker.CurrentUri);
            // Cleared so the next measurement counts only what arrives through the sink stream.
            speaker.Heard.Clear();
            var toneId = await UploadAsync(http, AudioNetSupport.WriteTone(Path.Combine(dir, "cue.wav"), 1000, 4));
            // This cue goes through the players API with the speaker as output sink, so it can
            // only reach the speaker inside the mixed stream.
            using var cue = await http.PostAsJsonAsync("/api/v1/audio/players", new { audioFileId = toneId, outputSinkId = SpeakerId });
            Assert.True(cue.IsSuccessStatusCode, await cue.Content.ReadAsStringAsync());
            Assert.InRange(await speaker.Heard.MeasureAsync(1000), 0.4, 0.6);
            // The mix stream starts with a RIFF header, as a WAV stream does.
            Assert.Equal("RIFF"u8.ToArray(), speaker.StreamHeader![..4]);

            // Removing the sink answers 204 and leaves the speaker stopped.
            using var sinkOff = await http.DeleteAsync($"/api/network-speakers/{SpeakerId}/sink");
            Assert.Equal(HttpStatusCode.NoContent, sinkOff.StatusCode);
            Assert.Equal("STOPPED", speaker.TransportState);
        }
        finally
        {
            // Killing the whole tree in finally keeps a failed assert from leaving the program
            // running in the namespace.
            program.Kill(entireProcessTree: true);
            await program.WaitForExitAsync();
            Directory.Delete(dir, true);
        }
    }

    [AudioNetnsFact]
    public async Task An_open_st2110_endpoint_serves_the_sdp_of_each_tx_stream()
    {
        using var ns = AudioNetNamespace.Create();
        var dir = AudioNetSupport.NewTempDir();
        var (port, grpc, osc) = (ns.FreeTcpPort(), ns.FreeTcpPort(), ns.FreeTcpPort());
        using var program = ns.Invoke(() => StartProgram(dir, port, grpc, osc));
        using var http = new HttpClient(ns.CreateHttpHandler()) { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            await WaitStartedAsync(http);
            using var add = await http.PostAsJsonAsync("/api/v1/endpoints", new
            {
                id = "desk-tx", providerType = "smpte2110", name = "Desk", autoStart = true,
                properties = new { channels = "16", rxEnabled = "false", txMulticastBase = "239.30.2.1", port = "5004", sapEnabled = "false" },
            });
            Assert.True(add.IsSuccessStatusCode, await add.Content.ReadAsStringAsync());

            // The SDP of all streams, each stream by index, an index past the last, and an
            // endpoint that does not exist.
            using var all = await http.GetAsync("/api/v1/smpte2110/desk-tx/sdp");
            var first = await http.GetStringAsync("/api/v1/smpte2110/desk-tx/sdp?stream=0");
            var second = await http.GetStringAsync("/api/v1/smpte2110/desk-tx/sdp?stream=1");
            using var beyond = await http.GetAsync("/api/v1/smpte2110/desk-tx/sdp?stream=2");
            using var unknown = await http.GetAsync("/api/v1/smpte2110/no-such-endpoint/sdp");

            Assert.Equal("application/sdp", all.Content.Headers.ContentType!.MediaType);
            // Two "v=0" lines mean two sessions, so the 16 channels are sent as two streams.
            Assert.Equal(2, (await all.Content.ReadAsStringAsync()).Split("v=0").Length - 1);
            Assert.True(Smpte2110SdpBuilder.TryParse(second, out var sdp), second);
            Assert.Equal(("239.30.2.2", 5006, 8), (sdp.MulticastAddress, sdp.Port, sdp.Channels));
            // Each stream is its own session: the o= lines differ.
            Assert.NotEqual(first.Split("\r\n")[1], second.Split("\r\n")[1]);
            // Both a stream index past the last and an unknown endpoint answer 404.
            Assert.Equal((HttpStatusCode.NotFound, HttpStatusCode.NotFound), (beyond.StatusCode, unknown.StatusCode));
        }
        finally
        {
            program.Kill(entireProcessTree: true);
            await program.WaitForExitAsync();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Polls the health endpoint with 90 as the limit; a refused connection while the program is
    /// still starting counts as not ready rather than failing.
    /// </summary>
    private static async Task WaitStartedAsync(HttpClient http) =>
        Assert.True(await TestServer.WaitUntilAsync(async () =>
        {
            try { return (await http.GetAsync("/api/v1/health")).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }, 90), "the program did not start");

    /// <summary>Starts the built program (beside the tests) on <paramref name="dir"/> and the given ports.</summary>
    private static Process StartProgram(string dir, int port, int grpc, int osc)
    {
        // Uses the dotnet host named by DOTNET_HOST_PATH when it is set, otherwise "dotnet" from
        // PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The program's assembly copied beside the tests, gRPC bound to loopback, and its data
        // kept under dir/data so the finally block removes it.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "TelreLia.dll"), "--port", port.ToString(), "--grpc-host", "127.0.0.1",
                     "--grpc-port", grpc.ToString(), "--osc-port", osc.ToString(), "--data-dir", Path.Combine(dir, "data") })
            psi.ArgumentList.Add(a);
        // A service-host variable would keep the engine off the sound device.
        psi.Environment.Remove("INVOCATION_ID");
        var process = Process.Start(psi)!;
        // Both redirected outputs are read and discarded; an unread pipe that fills up would block
        // the program's writes.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Uploads the file through the program's library API and returns the id from the response.
    /// </summary>
    private static async Task<string?> UploadAsync(HttpClient http, string path) => (await AudioHttp.UploadAsync(http, path)).File.Str("id");
}

/// <summary>
/// Runs alone: the speaker stand-in's listener prefix (127.0.0.1:1400) is registered for the whole
/// test process, whatever network namespace it listens in, so two stand-ins cannot overlap.
/// </summary>
[CollectionDefinition(nameof(AudioNetSonosPortCollection), DisableParallelization = true)]
public sealed class AudioNetSonosPortCollection;
