using System.Buffers.Binary;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Audio.Sonos;

/// <summary>
/// A Sonos speaker as an output sink: the speaker is pointed at this server's continuous WAV
/// stream for its sink id (<see cref="StreamUrl"/>) and kept playing it. The stream body is
/// written by <see cref="WriteWavStreamAsync"/>, which pulls the engine's mix for the sink.
/// </summary>
public sealed class SonosStreamSink
{
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(5);

    private readonly NetworkSpeaker _speaker;
    private readonly SonosSoapClient _soap;
    private readonly ILogger _logger;
    private CancellationTokenSource? _monitorCts;
    private volatile bool _running;
    private volatile bool _connected;

    public SonosStreamSink(NetworkSpeaker speaker, string publicBaseUrl, SonosSoapClient soap, ILogger logger)
    {
        _speaker = speaker;
        _soap = soap;
        _logger = logger;
        StreamUrl = $"{publicBaseUrl.TrimEnd('/')}/api/network-speakers/{Uri.EscapeDataString(speaker.Id)}/stream.wav";
    }

    /// <summary>The sink id players route to (the speaker id, e.g. <c>sonos:RINCON_...</c>).</summary>
    public string SinkId => _speaker.Id;

    /// <summary>URL the speaker is told to play.</summary>
    public string StreamUrl { get; }

    /// <summary>True between a successful start and stop (or a connection reset).</summary>
    public bool IsRunning => _running;

    /// <summary>True while the speaker was last seen playing <see cref="StreamUrl"/>.</summary>
    public bool IsConnected => _connected;

    /// <summary>Points the speaker at the stream, starts it and begins watching that it stays on it.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        await _soap.SetAVTransportUriAsync(_speaker.IpAddress, StreamUrl, "TelreLia", ct, "audio/wav");
        await _soap.PlayAsync(_speaker.IpAddress, ct);
        _running = true;
        _connected = true;

        _monitorCts = new CancellationTokenSource();
        var token = _monitorCts.Token;
        _ = Task.Run(() => MonitorAsync(token));
        _logger.LogInformation("Sonos sink {Id} streaming {Url} to {Ip}", _speaker.Id, StreamUrl, _speaker.IpAddress);
    }

    private async Task MonitorAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(MonitorInterval, ct); }
            catch (OperationCanceledException) { return; }

            try
            {
                var position = await _soap.GetPositionInfoAsync(_speaker.IpAddress, ct);
                var transport = await _soap.GetTransportInfoAsync(_speaker.IpAddress, ct);
                _connected = string.Equals(position.TrackUri, StreamUrl, StringComparison.Ordinal)
                             && transport.State is "PLAYING" or "TRANSITIONING";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Sonos sink {Id} state check failed", _speaker.Id);
                _connected = false;
            }
        }
    }

    /// <summary>Marks the sink as neither running nor connected, so the next enable points the speaker at the stream again.</summary>
    public void ResetConnectionState()
    {
        _monitorCts?.Cancel();
        _running = false;
        _connected = false;
    }

    /// <summary>Stops watching and stops the speaker (best effort).</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        ResetConnectionState();
        try { await _soap.StopAsync(_speaker.IpAddress, ct); }
        catch (Exception ex) { _logger.LogDebug(ex, "Sonos sink {Id} stop failed", _speaker.Id); }
    }

    /// <summary>
    /// Writes the continuous stream body: a 16-bit stereo WAV header with an open length, then
    /// the engine's mix for <see cref="SinkId"/> in chunks of <see cref="AudioEngineOptions.SonosChunkMs"/>,
    /// flushed every <see cref="AudioEngineOptions.SonosFlushEveryN"/> chunks, paced at real time
    /// until <paramref name="ct"/> is cancelled or the client goes away.
    /// </summary>
    public async Task WriteWavStreamAsync(Stream output, AudioEngine engine, CancellationToken ct)
    {
        var options = engine.Options;
        var frames = AudioEngine.SampleRate * options.SonosChunkMs / 1000;
        var mix = new float[frames * AudioEngine.Channels];
        var pcm = new byte[mix.Length * 2];

        await output.WriteAsync(WavHeader(AudioEngine.SampleRate, AudioEngine.Channels), ct);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long chunks = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                engine.MixForNetworkSink(SinkId, mix, 0, mix.Length);
                for (var i = 0; i < mix.Length; i++)
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(Math.Clamp(mix[i], -1f, 1f) * short.MaxValue));
                await output.WriteAsync(pcm, ct);
                chunks++;
                if (chunks % options.SonosFlushEveryN == 0) await output.FlushAsync(ct);

                var due = TimeSpan.FromMilliseconds(chunks * options.SonosChunkMs) - clock.Elapsed;
                if (due > TimeSpan.Zero) await Task.Delay(due, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (IOException)
        {
            // The speaker closed the connection.
            _connected = false;
        }
    }

    /// <summary>RIFF/WAVE header for 16-bit PCM whose data length is unknown (set to the maximum).</summary>
    internal static byte[] WavHeader(int sampleRate, int channels)
    {
        var header = new byte[44];
        var s = header.AsSpan();
        "RIFF"u8.CopyTo(s);
        BinaryPrimitives.WriteUInt32LittleEndian(s[4..], uint.MaxValue);
        "WAVEfmt "u8.CopyTo(s[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(s[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(s[22..], (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(s[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(s[28..], sampleRate * channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(s[32..], (short)(channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(s[34..], 16);
        "data"u8.CopyTo(s[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(s[40..], uint.MaxValue);
        return header;
    }
}
