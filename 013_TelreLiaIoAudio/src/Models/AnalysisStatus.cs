namespace TelreLia.Io.Audio.Models;

/// <summary>Progress of the background analysis of a library file.</summary>
public enum AnalysisStatus
{
    Pending,
    Processing,
    Complete,
    Failed,
}
