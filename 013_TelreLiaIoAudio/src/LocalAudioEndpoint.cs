/*
 * Opens a local playback device by getting a mixer from the registry and, when that mixer is the
 * concrete AudioMixer, starting its playback with up to three attempts. On a headless service host
 * it may deliberately skip playback, either because configuration leaves local audio off or
 * because a pre-flight check fails. Every failure or skip path leaves the endpoint open but
 * Degraded and returns without calling base.OpenAsync. CheckHealthAsync later retries playback,
 * but only for failures that were not deliberate skips, and CloseAsync stops playback before the
 * base close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Core.Endpoints;
using TelreLia.Io;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TelreLia.Io.Audio.Abstractions;
using TelreLia.Io.Audio.Mixing;

namespace TelreLia.Io.Audio;

/// <summary>
/// Local audio playback endpoint — wraps PortAudio for system audio output.
/// Supports mixing multiple sources through the built-in mixer.
/// </summary>
public sealed class LocalAudioEndpoint : EndpointBase, IAudioPlaybackEndpoint
{
    private readonly IAudioMixerRegistry _mixerRegistry;
    private readonly ILogger<LocalAudioEndpoint>? _logger;
    private readonly IConfiguration? _configuration;
    private IAudioMixer? _mixer;
    /// <summary>
    /// Set when OpenAsync chose not to start playback (service mode off or pre-flight failed);
    /// CheckHealthAsync reads it so those skips are not retried every cycle.
    /// </summary>
    private bool _localPlaybackSkipped;

    public override EndpointKind Kind => EndpointKind.Audio;
    public override EndpointDirection Direction => EndpointDirection.Playback;
    public override string ProviderType => "local-audio";

    public string DeviceName { get; }
    public string? DeviceId { get; }
    public int SampleRate { get; }
    public int Channels { get; }

    /// <summary>Gets the associated mixer for this endpoint.</summary>
    public IAudioMixer? Mixer => _mixer;

    /// <summary>
    /// Only stores settings; no mixer is fetched and no device is touched until OpenAsync.
    /// </summary>
    public LocalAudioEndpoint(
        string name,
        IAudioMixerRegistry mixerRegistry,
        string deviceName = "Default",
        string? deviceId = null,
        int sampleRate = 48000,
        int channels = 2,
        ILogger<LocalAudioEndpoint>? logger = null,
        IConfiguration? configuration = null)
        : base(name)
    {
        _mixerRegistry = mixerRegistry;
        _logger = logger;
        _configuration = configuration;
        DeviceName = deviceName;
        DeviceId = deviceId;
        SampleRate = sampleRate;
        Channels = channels;
    }

    public override async Task OpenAsync(CancellationToken ct = default)
    {
        const int MaxInitAttempts = 3;

        var format = new AudioFormat(SampleRate, Channels, 32);
        _mixer = _mixerRegistry.GetOrCreate(Id, format, DeviceName, DeviceId);
        // Cleared on each open so a reopen after an earlier skip can retry playback.
        _localPlaybackSkipped = false;

        // Only a concrete AudioMixer has playback started here; any other mixer type goes straight
        // to base.OpenAsync.
        if (_mixer is AudioMixer concreteM)
        {
            if (AudioEngineOptions.IsHeadlessServiceHost())
            {
                AudioEngineOptions opts = AudioEngineOptions.FromConfiguration(_configuration);
                if (!opts.EnableLocalAudioInServiceMode)
                {
                    _logger?.LogInformation(
                        "LocalAudioEndpoint '{Name}': local audio disabled in service mode (default safe setting). " +
                        "Set TelreLia:AudioEngine:EnableLocalAudioInServiceMode=true to enable.",
                        Name);
                    IsOpen = true;
                    _localPlaybackSkipped = true;
                    SetHealth(EndpointHealth.Degraded(
                        "Local audio disabled in service mode. Set TelreLia:AudioEngine:EnableLocalAudioInServiceMode=true in appsettings.json to enable. " +
                        LocalAudioHealthMessages.NetworkAudioDevicesStillWork));
                    return;
                }

                // Caller set EnableLocalAudioInServiceMode=true; verify audio
                // is actually accessible before attempting PortAudio/WASAPI.
                if (!WindowsAudioPreflight.IsInProcessAudioSafe(_logger))
                {
                    _logger?.LogWarning(
                        "LocalAudioEndpoint '{Name}': audio pre-flight failed; skipping to keep service alive.",
                        Name);
                    IsOpen = true;
                    _localPlaybackSkipped = true;
                    SetHealth(EndpointHealth.Degraded(
                        "Local audio unavailable (audio pre-flight failed — check audio drivers)."));
                    return;
                }
            }

            Exception? lastEx = null;
            // With three attempts and 2000 ms between them, a device that always fails costs about
            // 4 s. Attempt 1 fails, wait, attempt 2 fails, wait, attempt 3 fails with no wait, and
            // the loop ends with lastEx still set.
            for (int attempt = 1; attempt <= MaxInitAttempts; attempt++)
            {
                try
                {
                    concreteM.StartPlayback();
                    // Cleared on success so the check below can tell a start that eventually
                    // succeeded from three failures.
                    lastEx = null;
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lastEx = ex;
                    _logger?.LogWarning(ex,
                        "Audio init attempt {Attempt}/{Max} failed for '{Name}': {Message}",
                        attempt, MaxInitAttempts, Name, ex.Message);
                    // This delay runs inside the catch block, so a cancelled token makes it throw
                    // out of OpenAsync rather than into the next attempt.
                    if (attempt < MaxInitAttempts)
                        await Task.Delay(2000, ct);
                }
            }

            if (lastEx != null)
            {
                _logger?.LogError(lastEx,
                    "Local audio endpoint '{Name}' could not initialize after {Max} attempts. " +
                    "Entering Degraded state — the mixer pipeline stays usable in pull-mode and " +
                    "CheckHealthAsync will retry when audio becomes accessible.",
                    Name, MaxInitAttempts);
                // Open but Degraded, with _localPlaybackSkipped still false, so CheckHealthAsync
                // will keep trying StartPlayback.
                IsOpen = true;
                SetHealth(EndpointHealth.Degraded(lastEx.Message));
                return;
            }
        }

        // Reached only after playback started or when the mixer is not an AudioMixer.
        await base.OpenAsync(ct);
    }

    /// <summary>
    /// Self-healing: when the endpoint is Degraded and the underlying PortAudio stream has
    /// stopped, retry StartPlayback() so audio playback resumes without a process restart.
    /// </summary>
    public override Task<EndpointHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // Retries only a failed start: deliberate skips, healthy endpoints and non-AudioMixer
        // mixers fall through unchanged.
        if (Health.State == EndpointHealthState.Degraded && !_localPlaybackSkipped && _mixer is AudioMixer concreteMixer)
        {
            if (!concreteMixer.IsRunning)
            {
                try
                {
                    concreteMixer.StartPlayback();
                    SetHealth(EndpointHealth.Healthy());
                    _logger?.LogInformation(
                        "Local audio endpoint '{Name}' recovered — PortAudio stream started",
                        Name);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger?.LogDebug(ex,
                        "Local audio recovery probe failed for '{Name}' (will retry next cycle)",
                        Name);
                    // Stays Degraded with the newest error text, so the next health check tries
                    // again.
                    SetHealth(EndpointHealth.Degraded(ex.Message));
                }
            }
        }

        return Task.FromResult(Health);
    }

    public override Task CloseAsync(CancellationToken ct = default)
    {
        // Stops only a concrete AudioMixer; the _mixer reference is kept for a later reopen.
        if (_mixer is AudioMixer concreteMixer)
            concreteMixer.StopPlayback();

        return base.CloseAsync(ct);
    }
}
