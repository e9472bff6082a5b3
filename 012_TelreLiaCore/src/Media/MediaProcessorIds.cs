namespace TelreLia.Core.Media;

/// <summary>Processor ids are <c>proc:</c> + 11 hex characters.</summary>
public static class MediaProcessorIds
{
    public const string Prefix = "proc:";

    /// <summary>
    /// Takes the first 16 characters of "proc:" plus a 32-hex GUID, leaving 11 hex characters, e.g.
    /// "proc:3f2a9c0b1d4".
    /// </summary>
    public static string NewId() => $"{Prefix}{Guid.NewGuid():N}"[..16];
}
