namespace TelreLia.Core.Spatial;

/// <summary>
/// Server-push surface for a zone position change that came from a ScriptableZone script move
/// command rather than a UI drag, so a connected Parametric Image Map/
/// Spatial Tracking Surface/Presentation/XR Mixer view can re-render the same coordinate
/// data it already uses for pointer input. Implemented by the host (SpatialTrackingModule)
/// over its existing SignalR spatial hub, kept here as an interface so Core's
/// ZoneScriptObjectRegistry/ZoneScriptContextService don't depend on the hub directly.
/// </summary>
public interface ISpatialPositionNotifier
{
    /// <summary>
    /// Coordinates are in the same space used for pointer input, so views render them without
    /// conversion.
    /// </summary>
    Task NotifyZoneMoved(string zoneId, double x, double y);
}
