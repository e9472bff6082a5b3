using TelreLia.Core.Storage;

namespace TelreLia.Core.Audio;

/// <summary>
/// An ordered list of library files played one after another.
/// </summary>
public class Playlist : IHasId
{
    /// <summary>
    /// The repository key is the Guid in "N" form, as for <see cref="CartwallPage"/>;
    /// PlaylistStore builds its lookup keys the same way.
    /// </summary>
    string IHasId.Id => Id.ToString("N");

    /// <summary>Unique identifier for this playlist.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Short numeric id (1, 2, …) an operator or OSC address can use instead of the Guid, also
    /// as the tag "PL{Number}". PlaylistStore gives a new playlist the next free number.
    /// </summary>
    public int Number { get; set; }

    /// <summary>Name of the playlist.</summary>
    public string Name { get; set; } = "";

    /// <summary>The items in playing order.</summary>
    public List<PlaylistItem> Items { get; set; } = new();
}
