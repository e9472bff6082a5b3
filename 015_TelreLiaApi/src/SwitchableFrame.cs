using TelreLia.Core.Storage;

namespace TelreLia.Api;

/// <summary>
/// A frame that shows one of its sources at a time; <c>frame.{Id}.select</c> switches it.
/// </summary>
public class SwitchableFrame : IHasId
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public required string Name { get; set; }
    /// <summary>Name of the frame's object in Lua (<c>show.{Slug}</c>).</summary>
    public string Slug { get; set; } = "";
    public List<SwitchableFrameSource> Sources { get; set; } = new();
    /// <summary>Id of the source shown now; null before the first select.</summary>
    public string? ActiveSourceId { get; set; }
}
