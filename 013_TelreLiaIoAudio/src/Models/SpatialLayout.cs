/*
 * Holds a spatial layout's speakers and outputs plus tuning settings kept as a JSON string, with
 * Settings as an unmapped view that parses and rewrites that string.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace TelreLia.Io.Audio.Models;

public class SpatialLayout
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string SettingsJson { get; set; } = "{}";
    public List<SpatialSpeaker> Speakers { get; set; } = [];
    public List<SpatialOutput> Outputs { get; set; } = [];
    public int Number { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    [NotMapped]
    public SpatialLayoutSettings Settings
    {
        // Each get deserializes a new object, so editing a property of the returned object does
        // not persist; assign the whole object back. Null or empty-object JSON yields the defaults
        // below.
        get => JsonSerializer.Deserialize<SpatialLayoutSettings>(SettingsJson ?? "{}") ?? new();
        set => SettingsJson = JsonSerializer.Serialize(value);
    }
}

public class SpatialLayoutSettings
{
    public double FalloffFactor { get; set; } = 0.1;   // How quickly sound attenuates with distance
    public double MinDistance { get; set; } = 1.0;      // Minimum distance floor for attenuation
    public double MaxDistance { get; set; } = 200.0;    // Maximum distance cap for attenuation
    public bool NormalizeOutput { get; set; } = true;   // Normalize overall level
}
