namespace TelreLia.Core.Audio;

/// <summary>One entry of a <see cref="Playlist"/>: a library file.</summary>
public class PlaylistItem
{
    /// <summary>Unique identifier for this entry (the same file may be listed twice).</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The library file this entry plays.</summary>
    public Guid AudioFileId { get; set; }
}
