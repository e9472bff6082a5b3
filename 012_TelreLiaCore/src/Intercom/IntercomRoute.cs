using TelreLia.Core.Storage;

namespace TelreLia.Core.Intercom;

/// <summary>
/// Links an audio input or output endpoint to an intercom channel, stored in LiteDB.
/// </summary>
public class IntercomRoute : IHasId
{
    /// <summary>
    /// 12 hex chars taken from a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string ChannelId { get; set; } = "";
    /// <summary><c>in</c> feeds the endpoint into the channel; <c>out</c> plays the channel on the endpoint.</summary>
    public string Direction { get; set; } = "in";
    /// <summary>Id of the audio endpoint the route uses.</summary>
    public string IoId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Linear gain, 0 to 4, where 1 is unity.
    /// </summary>
    public float Gain { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
