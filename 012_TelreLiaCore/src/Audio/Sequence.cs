using TelreLia.Core.Storage;

namespace TelreLia.Core.Audio;

/// <summary>
/// A cue list: cues run in order, each Go running the next manual cue and the automatic cues
/// after it.
/// </summary>
public class Sequence : IHasId
{
    /// <summary>
    /// The repository key is the Guid in "N" form, as for <see cref="CartwallPage"/>;
    /// SequenceStore builds its lookup keys the same way.
    /// </summary>
    string IHasId.Id => Id.ToString("N");

    /// <summary>Unique identifier for this sequence.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Name of the sequence.</summary>
    public string Name { get; set; } = "";

    /// <summary>The cues in running order.</summary>
    public List<SequenceCue> Cues { get; set; } = new();
}
