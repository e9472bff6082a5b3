namespace TelreLia.Io.Media.Ingest;

/// <summary>Snapshot of an NDI® receiver's diagnostic counters.</summary>
public sealed record NdiRecvStats(
    long VideoCaptures,
    long AudioCaptures,
    long Timeouts,
    long Errors,
    long StatusChanges,
    long ConvertSkips,
    long ConvertFails,
    long DuplicatePictures,
    long Reconnects,
    string? LastReconnectReason,
    double CaptureFps,
    double EmitFps,
    long LastVideoAgeMs,
    bool ClockLive,
    int Width,
    int Height,
    string? FourCc);
