namespace TelreLia.Core.Audio;

/// <summary>Fades a player to a volume over a duration, optionally stopping it at the end.</summary>
public class FadeRequest
{
    public float TargetVolume { get; set; }
    public int DurationMs { get; set; }
    public bool StopOnComplete { get; set; }
}
