using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace TelreLia.Io.Audio.Models;

public class SpatialOutput
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Number { get; set; }
    public double X { get; set; }       // -1 to +1 horizontal position
    public double Y { get; set; }       // -1 to +1 vertical position (depth from listener)
    public double Gain { get; set; } = 1.0;
    public string Color { get; set; } = "#3b82f6";
    public bool DmxControlEnabled { get; set; }
    public int DmxChannelX { get; set; } = 1;
    public int DmxChannelY { get; set; } = 2;
    public string? DmxSourceEndpointId { get; set; }  // which DMX input endpoint drives this output's position
    /// <summary>
    /// The persisted form of DisabledSpeakerIds; the list property below only reads and writes this
    /// string.
    /// </summary>
    public string DisabledSpeakerIdsJson { get; set; } = "[]";
    [NotMapped]
    public List<Guid> DisabledSpeakerIds
    {
        // Each get builds a new list, so changing the returned list in place is never saved;
        // assign a new list instead.
        get => JsonSerializer.Deserialize<List<Guid>>(DisabledSpeakerIdsJson ?? "[]") ?? [];
        set => DisabledSpeakerIdsJson = JsonSerializer.Serialize(value ?? []);
    }
    
    // Runtime: computed per-speaker levels from directional array (not persisted)
    [NotMapped]
    public Dictionary<Guid, double> SpeakerLevels { get; set; } = new();
}
