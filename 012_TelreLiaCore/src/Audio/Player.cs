namespace TelreLia.Core.Audio;

/// <summary>
/// State of one playing sound as the player service reports it: what plays, where, how loud,
/// its fade and its meters.
/// </summary>
public class Player
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Short number shown to operators, unique among live players.</summary>
    public int FriendlyId { get; set; }
    public Guid AudioFileId { get; set; }
    public string FileName { get; set; } = "";
    public string? PlayerTag { get; set; }
    public string? OutputSinkId { get; set; }
    public PlayerState State { get; set; } = PlayerState.Stopped;
    public string? ErrorMessage { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan Position { get; set; }
    public TimeSpan? InPoint { get; set; }
    public TimeSpan? OutPoint { get; set; }
    public float Volume { get; set; } = 1f;
    public bool IsMuted { get; set; }
    public bool IsLooping { get; set; }
    /// <summary>True once playback reached the end by itself rather than being stopped.</summary>
    public bool EndedNaturally { get; set; }
    public bool IsFading { get; set; }
    public float FadeStartVolume { get; set; }
    public float FadeTargetVolume { get; set; }
    public int FadeDurationMs { get; set; }
    public DateTime? FadeStartedAt { get; set; }
    public bool StopOnFadeComplete { get; set; }
    public float PeakLevel { get; set; }
    public float PeakLevelL { get; set; }
    public float PeakLevelR { get; set; }
    public float RmsLevel { get; set; }
}
