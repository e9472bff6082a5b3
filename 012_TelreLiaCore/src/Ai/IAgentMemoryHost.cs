namespace TelreLia.Core.Ai;

/// <summary>
/// Persists the ShowAgent's memory Notes back into module config.
/// Implemented in Web (ShowAgentModule); called to patch NotesPlaintextB64/NotesCiphertext.
/// </summary>
public interface IAgentMemoryHost
{
    /// <summary>
    /// Receives the full Notes text to store; the host decides whether it lands in
    /// NotesPlaintextB64 or NotesCiphertext.
    /// </summary>
    Task UpdateAgentMemoryAsync(string notes, CancellationToken ct = default);
}
