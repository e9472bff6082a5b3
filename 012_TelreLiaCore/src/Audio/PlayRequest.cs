namespace TelreLia.Core.Audio;

/// <summary>
/// Asks the player service to play a library file (by AudioFileId) or a file path (FileName).
/// </summary>
public class PlayRequest
{
    public Guid AudioFileId { get; set; }
    public string? FileName { get; set; }
    public float Volume { get; set; } = 1f;
    public double PlaybackRate { get; set; } = 1;
    public bool Loop { get; set; }
    public int LoopOverlapCrossfadeMs { get; set; }
    public TimeSpan? InPoint { get; set; }
    public TimeSpan? OutPoint { get; set; }
    public int FadeInMs { get; set; }
    /// <summary>Fade applied automatically before the end (or OutPoint).</summary>
    public int FadeOutMs { get; set; }
    public string? PlayerTag { get; set; }
    /// <summary>Stops live players with the same tag first.</summary>
    public bool StopExistingWithSameTag { get; set; }
    public string? OutputSinkId { get; set; }
    /// <summary>Source channel to output channels map; null plays the default layout.</summary>
    public Dictionary<int, int[]>? ChannelRouting { get; set; }
}
