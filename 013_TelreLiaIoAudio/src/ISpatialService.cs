using TelreLia.Io.Audio.Models;

namespace TelreLia.Io.Audio;

/// <summary>Access to the spatial layouts and their outputs.</summary>
public interface ISpatialService
{
    /// <summary>All layouts.</summary>
    Task<IReadOnlyList<SpatialLayout>> GetAllLayoutsAsync();

    /// <summary>The layout with <paramref name="id"/>, or null.</summary>
    Task<SpatialLayout?> GetLayoutByIdAsync(Guid id);

    /// <summary>The spatial output with <paramref name="id"/> in any layout, or null.</summary>
    Task<SpatialOutput?> GetOutputByIdAsync(Guid id);

    /// <summary>Applies <paramref name="update"/> to an output and stores it; null when the output is unknown.</summary>
    Task<SpatialOutput?> UpdateOutputAsync(Guid id, Action<SpatialOutput> update);
}
