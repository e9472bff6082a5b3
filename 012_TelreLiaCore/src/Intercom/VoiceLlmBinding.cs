using System.ComponentModel.DataAnnotations;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Per-channel binding of a voice LLM endpoint.
/// </summary>
public class VoiceLlmBinding : IHasId
{
    /// <summary>
    /// 12 hex chars from a new GUID. ListenMode is stored as given; LlmListenModes.Normalize treats
    /// anything but ptl as open.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    [Required] public required string EndpointId { get; set; }
    /// <summary>Display label in the bot room (roster / monitors).</summary>
    public string ParticipantName { get; set; } = "AI Assistant";
    public bool OutputToChannelOnly { get; set; } = true;
    /// <summary>When true the bot bridge stays down and resources are released.</summary>
    public bool Hidden { get; set; }
    /// <summary><c>open</c> always forwards channel PCM to the LLM; <c>ptl</c> holds until toggled or button held (default open).</summary>
    public string ListenMode { get; set; } = LlmListenModes.Open;
    public bool Enabled { get; set; } = true;
    /// <summary>Barge-in setting for this binding (default on).</summary>
    public bool Interruptible { get; set; } = true;
    /// <summary>Consecutive-speech shortcut.</summary>
    public int InterruptionMinSpeechMs { get; set; } = 300;
    /// <summary>Loudness/speech multiplier for barge-in. 1 is neutral.</summary>
    public double InterruptionSensitivity { get; set; } = 1.0;
    /// <summary>Linear gain for this participant's response audio.</summary>
    public double ResponseGain { get; set; } = 1.0;
    /// <summary>
    /// Set to UTC at construction.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
