/*
 * Places a named speaker for a device in a layout at X,Y with a gain, storing its channel numbers
 * as a JSON string that Channels decodes and re-encodes.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace TelreLia.Io.Audio.Models;

public class SpatialSpeaker
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    [NotMapped]
    public int[] Channels
    {
        // Each get returns a new array, so changing its elements does not persist; assign the
        // array back.
        get => JsonSerializer.Deserialize<int[]>(ChannelsJson ?? "[]") ?? [];
        set => ChannelsJson = JsonSerializer.Serialize(value);
    }
    public string ChannelsJson { get; set; } = "[]";
    public double X { get; set; }       // -1 to +1 horizontal position
    public double Y { get; set; }       // -1 to +1 vertical position (depth from listener)
    public double Gain { get; set; } = 1.0;
    public string Icon { get; set; } = "speaker";
}
