namespace TelreLia.Io.Resolume;

/// <summary>
/// Live state of one composition clip as read from Resolume's REST API: position and duration in
/// milliseconds, play direction, and the parameter ids that address its transport.
/// </summary>
public class ResolumeClipState
{
    public string Name { get; init; } = string.Empty;
    public ClipConnectedState Connected { get; init; }
    public double PositionMs { get; init; }
    public double DurationMs { get; init; }
    public long PositionParameterId { get; init; }
    public long PlayDirectionParameterId { get; init; }
    public string? ThumbnailPath { get; init; }
    public ClipPlayDirection PlayDirection { get; init; }

    /// <summary>True while the clip is the one connected (playing out) on its layer.</summary>
    public bool IsActiveOnScreen => Connected is ClipConnectedState.Connected or ClipConnectedState.ConnectedAndPreviewing;
}
