using TelreLia.Io.Audio.Models;

namespace TelreLia.Io.Audio;

/// <summary>
/// Distance-based panning: the gain of each speaker of a layout for a source placed at a
/// spatial output's position.
/// </summary>
public static class SpatialMixer
{
    /// <summary>
    /// Positions are stored in -1..+1; distances are measured after scaling by this factor, so
    /// the layout settings' Min/MaxDistance (1..200 by default) cover the stage.
    /// </summary>
    public const double PositionScale = 100.0;

    /// <summary>
    /// Per-speaker gain for <paramref name="output"/>: each speaker is attenuated by
    /// 1 / (1 + FalloffFactor * (d - MinDistance)), with d clamped to MinDistance..MaxDistance,
    /// then weighted by the speaker's gain. With NormalizeOutput the gains are scaled to constant
    /// power (sum of squares = 1). The output's own gain scales the result.
    /// </summary>
    public static Dictionary<Guid, double> CalculateLevels(
        SpatialOutput output,
        IEnumerable<SpatialSpeaker> speakers,
        SpatialLayoutSettings settings)
    {
        var levels = new Dictionary<Guid, double>();
        var minDistance = Math.Max(0.0, settings.MinDistance);
        var maxDistance = Math.Max(minDistance, settings.MaxDistance);
        var falloff = Math.Max(0.0, settings.FalloffFactor);

        foreach (var speaker in speakers)
        {
            var dx = (speaker.X - output.X) * PositionScale;
            var dy = (speaker.Y - output.Y) * PositionScale;
            var distance = Math.Clamp(Math.Sqrt(dx * dx + dy * dy), minDistance, maxDistance);
            var attenuation = 1.0 / (1.0 + falloff * (distance - minDistance));
            levels[speaker.Id] = attenuation * Math.Max(0.0, speaker.Gain);
        }

        if (settings.NormalizeOutput)
        {
            var power = Math.Sqrt(levels.Values.Sum(g => g * g));
            if (power > 0)
            {
                foreach (var id in levels.Keys.ToList())
                    levels[id] /= power;
            }
        }

        var outputGain = Math.Max(0.0, output.Gain);
        foreach (var id in levels.Keys.ToList())
            levels[id] *= outputGain;

        return levels;
    }
}
