using System.ComponentModel.DataAnnotations;
using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

public class IntercomChannelSourceMember : IHasId
{
    /// <summary>
    /// 12 hex chars taken from a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    [Required] public required string SourceId { get; set; }
    public bool IncludeAudio { get; set; } = true;
    /// <summary>When true and the source publishes video, republish it in this room (pin/roster link).</summary>
    public bool IncludeVideo { get; set; }
    /// <summary>
    /// Linear gain, where 1 is unity.
    /// </summary>
    public float DefaultVolume { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
