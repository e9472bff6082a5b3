using System.Text.Json;

namespace TelreLia.Io.Ai.Voice;

/// <summary>
/// Provider-agnostic streaming voice-AI upstream. Implementations handle the wire protocol for a
/// specific provider and expose a normalized event stream.
/// </summary>
public interface IVoiceUpstreamSession : IAsyncDisposable
{
    /// <summary>Raised when the upstream delivers a JSON event.</summary>
    event Action<JsonDocument> OnEvent;

    /// <summary>Raised when the upstream connection ends.</summary>
    event Action Closed;

    /// <summary>
    /// True while the upstream stream is usable, after a successful open and before the connection
    /// ends and Closed is raised.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>Open and authenticate the upstream stream.</summary>
    Task OpenAsync(CancellationToken cancellationToken);

    /// <summary>Append one raw PCM16/16k/mono frame.</summary>
    Task AppendPcmAsync(byte[] frame, CancellationToken cancellationToken);

    /// <summary>Append several frames at once.</summary>
    Task AppendManyAsync(IReadOnlyList<byte[]> frames, CancellationToken cancellationToken);

    /// <summary>Push a verbatim event at the upstream.</summary>
    Task SendRawAsync(string json, CancellationToken cancellationToken);
}
