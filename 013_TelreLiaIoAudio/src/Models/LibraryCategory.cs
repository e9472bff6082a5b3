/*
 * A named library category with a generated id and UTC creation time.
 */
namespace TelreLia.Io.Audio.Models;

public class LibraryCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
